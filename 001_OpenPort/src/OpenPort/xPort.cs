using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using TemplateObjet;
using Port;

namespace OpenPort
{
    /// <summary>
    /// Base des ports d'impression (IPP, IP, LPT) : données partagées du port, titre, contrôle UI,
    /// et les entrées/sorties d'un port périphérique (LPT) ouvert par son nom.
    /// </summary>
    public class xPort
    {
        protected DonneePort _DonneePort = new DonneePort();

        public bool IsOpen { get { return _DonneePort._Open; } }

        public bool IsErreur { get { return _DonneePort.IsErreur; } }

        public string Titre { get; set; }

        public Control uiControl { get; set; }

        /// <summary>
        /// Ouvre en écriture le périphérique (ou le fichier) existant nommé PortName.
        /// </summary>
        public virtual Boolean Open(string PortName)
        {
            if (_DonneePort._Open)
                return false;
            try
            {
                _DonneePort.stream = new FileStream(PortName, FileMode.Open, FileAccess.Write);
                _DonneePort._Open = true;
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Ferme le port physique : flux, connexion TCP.
        /// </summary>
        public virtual void Close()
        {
            _DonneePort.stream?.Dispose();
            _DonneePort.stream = null;
            _DonneePort.tcpClient?.Close();
            _DonneePort.tcpClient = null;
            _DonneePort._Open = false;
        }

        public virtual void Flush()
        {
            _DonneePort.stream.Flush();
        }

        public virtual void FlushBlock(ProgressTraitment ProgressTraitment, Boolean full)
        {
            ProgressTraitment?.CancelCheck();
            _DonneePort.stream.Flush();
        }

        #region Write
        public virtual void Write(byte donnee)
        {
            _DonneePort.stream.WriteByte(donnee);
        }

        public virtual void Write(char donnee)
        {
            Write((byte)donnee);
        }

        public virtual void Write(string donnee)
        {
            Write(Encoding.Default.GetBytes(donnee));
        }

        public virtual void Write(byte[] donnee)
        {
            _DonneePort.stream.Write(donnee, 0, donnee.Length);
        }

        public virtual void Write(char[] donnee)
        {
            Write(Array.ConvertAll(donnee, c => (byte)c));
        }

        public virtual void WriteLine(string donnee)
        {
            Write(donnee + "\n");
        }
        #endregion
    }
}

namespace Port
{
    /// <summary>
    /// Données d'un port, partagées par les ports ouverts sur le même nom.
    /// </summary>
    public class DonneePort
    {
        public bool _Open;
        public Uri UriIpp;
        public MemoryStream MemoryStream;
        public bool IsErreur;
        public TcpClient tcpClient;
        private Stream _stream;

        /// <summary>Le flux du port : celui du périphérique ouvert, sinon celui de la connexion TCP.</summary>
        public Stream stream
        {
            get { return _stream ?? tcpClient?.GetStream(); }
            set { _stream = value; }
        }

        public DonneePort()
        {
            MemoryStream = new MemoryStream(10 * 1024);
        }
    }
}
