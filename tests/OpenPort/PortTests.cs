using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using logger;
using OpenPort;
using Port;
using TemplateObjet;
using Xunit;

namespace Tests.OpenPort
{
    /// <summary>
    /// Les travaux des ports d'impression, tels que l'hôte les mène : option, CreatePort, Open, Write, FlushBlock, Close.
    /// IPP : file CUPS brute (OPENPORT_IPP_URI, par défaut ipp://127.0.0.1:631/printers/openport), relue dans son spool.
    /// </summary>
    public class PortTests
    {
        static readonly string UriCups = Environment.GetEnvironmentVariable("OPENPORT_IPP_URI") ?? "ipp://127.0.0.1:631/printers/openport";
        const string SpoolCups = "/var/spool/cups";

        static byte[] Etiquette(string nom)
        {
            return Encoding.ASCII.GetBytes("^XA^FO50,50^FD" + nom + " " + Guid.NewGuid() + "^FS^XZ\n");
        }

        static void Imprimer(IPort port, byte[] donnees)
        {
            port.Open();
            port.Write(donnees);
            port.FlushBlock(null, true);
            port.Close();
        }

        /// <summary>Attend (10 s au plus) que trouve() rende un résultat.</summary>
        static string Attendre(Func<string> trouve)
        {
            for (int essai = 0; essai < 50; essai++, Thread.Sleep(200))
                if (trouve() is string resultat)
                    return resultat;
            throw new TimeoutException();
        }

        /// <summary>Le document que CUPS a gardé (d&lt;job&gt;-001) dont les octets sont ceux attendus.</summary>
        static string DocumentSpoule(byte[] attendu)
        {
            return Attendre(() => Directory.GetFiles(SpoolCups, "d*-001").FirstOrDefault(f => File.ReadAllBytes(f).SequenceEqual(attendu)));
        }

        [Fact]
        public void Ipp_LeTravailArriveALImprimanteSousSonTitre()
        {
            byte[] etiquette = Etiquette("IPP");
            IPort port = new TOptionIPP { PortName = UriCups }.CreatePort();
            ((xPort)port).Titre = "Colis";

            Imprimer(port, etiquette);

            string controle = Path.Combine(SpoolCups, "c" + Path.GetFileName(DocumentSpoule(etiquette)).Substring(1, 5));
            Attendre(() => File.Exists(controle) ? controle : null);
            Assert.Matches(@"Colis \d+", File.ReadAllText(controle, Encoding.ASCII));
        }

        [Fact]
        public void Ip_LesOctetsArriventSurLeSocket()
        {
            var ecoute = new TcpListener(IPAddress.Loopback, 0);
            ecoute.Start();
            byte[] etiquette = Etiquette("IP");

            Imprimer(new TOptionIP { PortName = "http://127.0.0.1:" + ((IPEndPoint)ecoute.LocalEndpoint).Port }.CreatePort(), etiquette);

            using (var client = ecoute.AcceptTcpClient())
            using (var recu = new MemoryStream())
            {
                client.GetStream().CopyTo(recu);
                Assert.Equal(etiquette, recu.ToArray());
            }
            ecoute.Stop();
        }

        [Fact]
        public void Lpt_LesOctetsSontEcritsSurLePeripherique()
        {
            string peripherique = Path.GetTempFileName();
            byte[] etiquette = Etiquette("LPT");

            Imprimer(new TOptionLPT { PortName = peripherique }.CreatePort(), etiquette);

            Assert.Equal(etiquette, File.ReadAllBytes(peripherique));
            File.Delete(peripherique);
        }

        [Fact]
        public void Partage_DeuxPortsUnMemeNom_FermeAuDernierClose()
        {
            string peripherique = Path.GetTempFileName();
            var option = new TOptionLPT { PortName = peripherique };
            IPort premier = option.CreatePort(), second = option.CreatePort();

            premier.Open();
            second.Open();
            premier.Write(Encoding.ASCII.GetBytes("A"));
            second.Write(Encoding.ASCII.GetBytes("B"));
            premier.Close();
            Assert.True(((xPort)second).IsOpen);
            second.Write(Encoding.ASCII.GetBytes("C"));
            second.Close();

            Assert.False(((xPort)second).IsOpen);
            Assert.Equal("ABC", File.ReadAllText(peripherique));
            File.Delete(peripherique);
        }

        [Fact]
        public void TestPort_EnvoieLeFichierTestALImprimante()
        {
            // le chemin Windows que nomme TOptionIPP est ici un nom de fichier relatif
            const string fichierTest = "C:\\var\\Rensaren\\tmp\\zebrafic.txt";
            byte[] etiquette = Etiquette("TestPort");
            File.WriteAllBytes(fichierTest, etiquette);

            Assert.True(new TOptionIPP { PortName = UriCups }.TestPort());

            DocumentSpoule(etiquette);
            File.Delete(fichierTest);
        }

        [Fact]
        public void ParamToString_DecritChaquePort()
        {
            Assert.Equal("IP ipp://127.0.0.1:631/printers/a", new TOptionIPP { PortName = "ipp://127.0.0.1:631/printers/a" }.ParamToString());
            Assert.Equal("IP http://127.0.0.1:9100", new TOptionIP().ParamToString());
            Assert.Equal("Port LPT1", new TOptionLPT().ParamToString());
        }

        [Fact]
        public void InitPort_OptionDUnAutreType_LeveE_TypeOptionPort()
        {
            IPort port = new TOptionLPT().CreatePort();

            var erreur = Assert.Throws<UEG_Exception>(() => port.InitPort(new TOptionIP()));

            Assert.Equal(Erreur.E_TypeOptionPort, erreur.Erreur);
        }
    }
}
