/*
 * Command-line entry point that reads the first argument as a command name and passes the
 * remaining arguments to a port helper in this class or to Hote. The port commands turn a type
 * word and an address into a port option through OptionPort, create the port from it and drive it
 * through Open, Write and Close. Every path returns a process exit code: 0 on success, 1 for an
 * unknown command or too few arguments, 2 when any exception escapes, and 3 when a port reports an
 * error, the port test fails or a task ends in error.
 */
using System;
using System.IO;
using Port;
using TemplateObjet;

namespace Exemple
{
    /// <summary>
    /// Le programme de démarrage : fait la part de l'hôte.
    ///   port ipp|ip|lpt adresse-ou-chemin fichier [titre]   imprime le fichier sur le port
    ///   partage ipp|ip|lpt adresse-ou-chemin fichier1 fichier2   deux ports ouverts sur le même nom : un seul envoi à la dernière fermeture
    ///   testport uri-ipp                                     lance TOptionIPP.TestPort()
    ///   plugin                                               ce que le plug-in Referencier déclare à l'hôte
    ///   tache libellé arguments.xml                          lance une tâche planifiée du plug-in sur la base (REFERENCIER_DB)
    ///   showroom                                             crée les modèles de la liste du showroom
    /// </summary>
    internal static class Program
    {
        static int Main(string[] args)
        {
            try
            {
                // An empty argument list switches on "" and lands in the usage message, and each
                // case's when guard sends a known command with too few arguments there too, e.g.
                // "tache" with only a label.
                switch (args.Length > 0 ? args[0] : "")
                {
                    case "port" when args.Length >= 4:
                        // The optional fifth argument is the title; without it null is passed and
                        // Imprimer leaves the title unset.
                        return Imprimer(args[1], args[2], args[3], args.Length > 4 ? args[4] : null);
                    case "partage" when args.Length >= 5:
                        return Partager(args[1], args[2], args[3], args[4]);
                    case "testport" when args.Length >= 2:
                        return TesterPort(args[1]);
                    case "plugin":
                        return Hote.Plugin();
                    case "tache" when args.Length >= 3:
                        return Hote.Tache(args[1], args[2]);
                    case "showroom":
                        return Hote.Showroom();
                    default:
                        Console.Error.WriteLine("usage: Exemple port ipp|ip|lpt <adresse-ou-chemin> <fichier> [titre]");
                        Console.Error.WriteLine("       Exemple partage ipp|ip|lpt <adresse-ou-chemin> <fichier1> <fichier2>");
                        Console.Error.WriteLine("       Exemple testport <uri-ipp>");
                        Console.Error.WriteLine("       Exemple plugin | tache <libellé> <arguments.xml> | showroom");
                        return 1;
                }
            }
            catch (Exception ex)
            {
                // GetBaseException gives the innermost exception, so a wrapped error prints its
                // own cause rather than the wrapper's message.
                Console.Error.WriteLine(ex.GetBaseException().Message);
                return 2;
            }
        }

        static TOptionPort OptionPort(string type, string adresse)
        {
            switch (type)
            {
                case "ipp": return new TOptionIPP { PortName = adresse };
                case "ip": return new TOptionIP { PortName = adresse };
                case "lpt": return new TOptionLPT { PortName = adresse };
                // An unknown type word throws before any port is created; Main catches it and
                // returns 2.
                default: throw new ArgumentException("type de port inconnu : " + type);
            }
        }

        static int Imprimer(string type, string adresse, string fichier, string titre)
        {
            TOptionPort option = OptionPort(type, adresse);
            IPort port = option.CreatePort();
            if (titre != null)
                ((OpenPort.xPort)port).Titre = titre;
            byte[] donnees = File.ReadAllBytes(fichier);
            // The file is read before the port is opened, so a missing file fails without opening
            // the port.
            port.Open();
            port.Write(donnees);
            port.FlushBlock(null, true);
            port.Close();
            Console.WriteLine("{0} : {1} octets envoyés", option.ParamToString(), donnees.Length);
            // The exit code comes from the port's error flag, not from the byte count printed
            // above.
            return ((OpenPort.xPort)port).IsErreur ? 3 : 0;
        }

        static int Partager(string type, string adresse, string fichier1, string fichier2)
        {
            IPort port1 = OptionPort(type, adresse).CreatePort();
            IPort port2 = OptionPort(type, adresse).CreatePort();
            // Both ports are open before either one writes, so they stay open together on the same
            // name until the closes below.
            port1.Open();
            port2.Open();
            port1.Write(File.ReadAllBytes(fichier1));
            port2.Write(File.ReadAllBytes(fichier2));
            port1.Close();
            Console.WriteLine("premier port fermé");
            port2.Close();
            Console.WriteLine("second port fermé");
            // Only the second port's error flag sets the exit code; the first port's flag is not
            // checked.
            return ((OpenPort.xPort)port2).IsErreur ? 3 : 0;
        }

        static int TesterPort(string uri)
        {
            var option = new TOptionIPP { PortName = uri };
            bool resultat = option.TestPort();
            Console.WriteLine("{0} : TestPort = {1}", option.ParamToString(), resultat);
            // A false test gives 3, the same code as a port error in the other commands.
            return resultat ? 0 : 3;
        }
    }
}
