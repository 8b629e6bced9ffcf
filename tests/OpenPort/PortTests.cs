/*
 * Drives the print ports the way the host does: an option object creates the port, then Open,
 * Write, FlushBlock and Close, and the test checks where the bytes end up. Depending on the kind
 * of port, that is the CUPS spool for a real IPP queue, a local HttpListener standing in for an
 * IPP printer, a TCP listener, or a temporary file used as an LPT device. Other tests cover two
 * ports sharing one name, reopening a port whose Open failed, TestPort, ParamToString and the
 * option-type check of InitPort.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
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
        /// <summary>
        /// The CUPS queue can be chosen through the environment, and the default queue is used when
        /// the variable is unset.
        /// </summary>
        static readonly string UriCups = Environment.GetEnvironmentVariable("OPENPORT_IPP_URI") ?? "ipp://127.0.0.1:631/printers/openport";
        const string SpoolCups = "/var/spool/cups";

        static byte[] Etiquette(string nom)
        {
            // The fresh GUID makes every label unique, so finding a spool file with exactly these
            // bytes proves it came from this call and not from an earlier run.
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
            // Sleep sits in the loop increment, so it runs only after a failed try: 50 tries with
            // 200 ms between them is about 10 s before TimeoutException, and the first non-null
            // result is returned at once.
            for (int essai = 0; essai < 50; essai++, Thread.Sleep(200))
                if (trouve() is string resultat)
                    return resultat;
            throw new TimeoutException();
        }

        /// <summary>Le document que CUPS a gardé (d&lt;job&gt;-001) dont les octets sont ceux attendus.</summary>
        static string DocumentSpoule(byte[] attendu)
        {
            // CUPS keeps each job's document as d<job>-001, and the file is picked by its bytes
            // rather than its name because the job number is not known to the test.
            return Attendre(() => Directory.GetFiles(SpoolCups, "d*-001").FirstOrDefault(f => File.ReadAllBytes(f).SequenceEqual(attendu)));
        }

        [Fact]
        public void Ipp_LeTravailArriveALImprimanteSousSonTitre()
        {
            byte[] etiquette = Etiquette("IPP");
            IPort port = new TOptionIPP { PortName = UriCups }.CreatePort();
            ((xPort)port).Titre = "Colis";

            Imprimer(port, etiquette);

            // The control file shares the job number: a document named d00042-001 gives
            // Substring(1, 5) = "00042", so the path is c00042. This only works for five-digit job
            // numbers.
            string controle = Path.Combine(SpoolCups, "c" + Path.GetFileName(DocumentSpoule(etiquette)).Substring(1, 5));
            Attendre(() => File.Exists(controle) ? controle : null);
            // The control file must hold the title set on the port, followed by a space and
            // digits.
            Assert.Matches(@"Colis \d+", File.ReadAllText(controle, Encoding.ASCII));

            // un second travail sur la même imprimante, une fois le premier port fermé
            byte[] seconde = Etiquette("IPP");
            // A new port on the same queue, created after the first was closed, still has to
            // deliver its own job.
            Imprimer(new TOptionIPP { PortName = UriCups }.CreatePort(), seconde);
            DocumentSpoule(seconde);
        }

        /// <summary>Reçoit une requête sur l'imprimante, répond du statut HTTP donné (corps : IPP successful-ok) et rend le corps reçu.</summary>
        static byte[] Recevoir(HttpListener imprimante, int statut)
        {
            // GetContext blocks until the port posts a request, so calls made one after another
            // answer successive attempts in order.
            var contexte = imprimante.GetContext();
            var corps = new MemoryStream();
            contexte.Request.InputStream.CopyTo(corps);
            contexte.Response.StatusCode = statut;
            // IPP answer body: version 1.1, status-code 0 (successful-ok), request-id 1, end tag.
            // It is long enough (9 ≥ 8 bytes) and its status is at most 0x00FF, so the client
            // accepts it whenever the HTTP status is a success.
            byte[] reponse = { 1, 1, 0, 0, 0, 0, 0, 1, 3 };
            contexte.Response.OutputStream.Write(reponse, 0, reponse.Length);
            contexte.Response.Close();
            return corps.ToArray();
        }

        [Fact]
        public async Task Ipp_UnEnvoiEnEchecEstRepris_EnEntier()
        {
            // Binding to port 0 lets the OS pick a free port, and the listener is then stopped so
            // HttpListener can take that number.
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int no = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            var imprimante = new HttpListener();
            imprimante.Prefixes.Add("http://127.0.0.1:" + no + "/");
            imprimante.Start();
            // l'imprimante est occupée au premier envoi, accepte le second
            var envois = Task.Run(() => new[] { Recevoir(imprimante, 503), Recevoir(imprimante, 200) });
            byte[] etiquette = Etiquette("Reprise");
            IPort port = new TOptionIPP { PortName = "ipp://127.0.0.1:" + no + "/printers/occupee" }.CreatePort();

            Imprimer(port, etiquette);

            // Task.Delay(5000) is a timeout: if the two posts have not both arrived within 5 s,
            // WhenAny returns the delay and the assertion fails instead of hanging.
            Assert.Same(envois, await Task.WhenAny(envois, Task.Delay(5000)));
            byte[] second = (await envois)[1];
            // The document is appended after the IPP attributes, so the retried body must end with
            // the complete label, not just the part left over after the failure.
            Assert.Equal(etiquette, second.Skip(second.Length - etiquette.Length));
            Assert.False(((xPort)port).IsErreur);
            imprimante.Stop();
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
                // CopyTo returns only at end of stream, so this read completes only once the
                // port's Close has shut the connection.
                client.GetStream().CopyTo(recu);
                Assert.Equal(etiquette, recu.ToArray());
            }
            ecoute.Stop();
        }

        [Fact]
        public void Lpt_LesOctetsSontEcritsSurLePeripherique()
        {
            // GetTempFileName creates an empty file, which stands in for the LPT device the port
            // writes to.
            string peripherique = Path.GetTempFileName();
            byte[] etiquette = Etiquette("LPT");

            Imprimer(new TOptionLPT { PortName = peripherique }.CreatePort(), etiquette);

            Assert.Equal(etiquette, File.ReadAllBytes(peripherique));
            File.Delete(peripherique);
        }

        [Fact]
        public async Task Lpt_UnPortQuiNAPuSOuvrir_SeRouvreDUnAutreFil()
        {
            // This path does not exist yet, so the first Open must fail with UEG_Exception.
            string peripherique = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            IPort port = new TOptionLPT { PortName = peripherique }.CreatePort();
            byte[] etiquette = Etiquette("LPT");

            Assert.Throws<UEG_Exception>(() => port.Open());
            File.WriteAllBytes(peripherique, new byte[0]);
            // The same port object is opened again on another thread once the file exists, and it
            // must finish within the 5 s limit checked next.
            var impression = Task.Run(() => Imprimer(port, etiquette));
            Assert.Same(impression, await Task.WhenAny(impression, Task.Delay(5000)));
            Assert.Equal(etiquette, File.ReadAllBytes(peripherique));

            // l'hôte peut aussi fermer le port qui n'a pu s'ouvrir
            File.Delete(peripherique);
            // Once the device is gone again, Open fails again, and Close on that unopened port
            // must not throw.
            Assert.Throws<UEG_Exception>(() => port.Open());
            port.Close();
        }

        /// <summary>Deux ports ouverts sur le même nom écrivent A et B ; le second reste ouvert à la fermeture du premier, écrit C, puis ferme.</summary>
        static void Partager(TOptionPort option)
        {
            // Both ports come from one option, so they share one port name.
            IPort premier = option.CreatePort(), second = option.CreatePort();

            premier.Open();
            second.Open();
            premier.Write(Encoding.ASCII.GetBytes("A"));
            second.Write(Encoding.ASCII.GetBytes("B"));
            premier.Close();
            // Closing the first port must not close the shared device while the second port still
            // uses it.
            Assert.True(((xPort)second).IsOpen);
            second.Write(Encoding.ASCII.GetBytes("C"));
            second.Close();
            Assert.False(((xPort)second).IsOpen);
        }

        [Fact]
        public void Partage_DeuxPortsUnMemeNom_FermeAuDernierClose()
        {
            string peripherique = Path.GetTempFileName();

            Partager(new TOptionLPT { PortName = peripherique });

            // "ABC" in write order shows that both ports wrote to the same device and that neither
            // overwrote the other.
            Assert.Equal("ABC", File.ReadAllText(peripherique));
            File.Delete(peripherique);
        }

        /// <summary>
        /// Accepts one connection and reads it until the sender closes it, so each call returns
        /// exactly one connection's data.
        /// </summary>
        static string Recu(TcpListener ecoute)
        {
            using (var client = ecoute.AcceptTcpClient())
            using (var recu = new MemoryStream())
            {
                client.GetStream().CopyTo(recu);
                return Encoding.ASCII.GetString(recu.ToArray());
            }
        }

        [Fact]
        public void Partage_Ip_FermeAuDernierClose_PuisSeRouvre()
        {
            var ecoute = new TcpListener(IPAddress.Loopback, 0);
            ecoute.Start();
            var option = new TOptionIP { PortName = "http://127.0.0.1:" + ((IPEndPoint)ecoute.LocalEndpoint).Port };

            Partager(option);
            // After both shared ports are closed, a new port opens a new connection.
            Imprimer(option.CreatePort(), Encoding.ASCII.GetBytes("D"));

            // The first connection carries A, B and C together, so both shared ports used one
            // socket; D arrives on a second connection.
            Assert.Equal("ABC", Recu(ecoute));
            Assert.Equal("D", Recu(ecoute));
            ecoute.Stop();
        }

        [Fact]
        public void TestPort_EnvoieLeFichierTestALImprimante()
        {
            // le chemin Windows que nomme TOptionIPP est ici un nom de fichier relatif
            const string fichierTest = "C:\\var\\Rensaren\\tmp\\zebrafic.txt";
            byte[] etiquette = Etiquette("TestPort");
            // TestPort is expected to send the contents of this file, so the unique label written
            // here is what the next lookup finds in the CUPS spool.
            File.WriteAllBytes(fichierTest, etiquette);

            Assert.True(new TOptionIPP { PortName = UriCups }.TestPort());

            DocumentSpoule(etiquette);
            // Nothing listens on loopback port 1, so the send fails and TestPort returns false.
            Assert.False(new TOptionIPP { PortName = "ipp://127.0.0.1:1/printers/openport" }.TestPort());
            File.Delete(fichierTest);
            // With the test file deleted, TestPort returns false even for the working queue.
            Assert.False(new TOptionIPP { PortName = UriCups }.TestPort());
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

            // A port created from an LPT option refuses an IP option, and the error code must be
            // E_TypeOptionPort.
            var erreur = Assert.Throws<UEG_Exception>(() => port.InitPort(new TOptionIP()));

            Assert.Equal(Erreur.E_TypeOptionPort, erreur.Erreur);
        }
    }
}
