/*
 * Buffers printer output in memory and sends it as jobs. IPP submits each buffer as an IPP print
 * job through SharpIppClient. IP opens a TcpClient and copies each buffer to DonneePort.stream.
 * Each class keeps its own static registry keyed by the option's URI string, with a use count, so
 * instances aimed at the same URI share one DonneePort and its buffer. Open takes the instance
 * mutex and Close releases it, so both must run on one thread. FlushBlock and Close pass the
 * buffer to _Flush, which makes up to 30 attempts and may then ask the user; a final failure sets
 * DonneePort.IsErreur, which stops further sends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TemplateObjet;
using SharpIpp;
using SharpIpp.Models;
using SharpIpp.Protocol.Models;
using logger;
using LoadResources;

namespace Port
{
    /// <summary>
    /// Every Write lands in the shared DonneePort.MemoryStream. Nothing reaches the printer until
    /// FlushBlock swaps the buffer out, or until the last Close sends what is left.
    /// </summary>
    public class IPP : OpenPort.xPort, IPort
    {
        #region mutex 
        /// <summary>
        /// Per-instance lock entered by Open and exited by Close, so it stays held for as long as
        /// the port is open. Monitor.Exit requires the thread that entered, so both calls must come
        /// from the same thread.
        /// </summary>
        private readonly object _Mutex = new object();
        #endregion

        #region variable membre
        private TOptionIPP _OptionIPP;
        /// <summary>
        /// Flush Block
        /// </summary>
        private int cptFlush = 0;
        /// <summary>
        /// Static lock taken by Open and Close, so registry lookups and use-count changes made
        /// there by different IPP instances don't interleave.
        /// </summary>
        static readonly object _MutexOpen = new object();
        /// <summary>
        /// Shared by all IPP instances and keyed by TOptionIPP.PortName, which is the URI text. Two
        /// option objects with the same string share one DonneePort. The same printer written two
        /// ways, for example with and without a trailing slash, gets two entries.
        /// </summary>
        static Dictionary<string, GestionPort> _OpenPort = new Dictionary<string, GestionPort>();
        /// <summary>
        /// One registry entry: the shared DonneePort, and Cpt, the number of Open calls not yet
        /// matched by Close.
        /// </summary>
        private class GestionPort
        {
            public DonneePort Donneeport;
            public int Cpt;
        }

        /// <summary>
        /// Static job counter shared by all IPP instances. It rises once per sent buffer and is
        /// appended to the job and document names, so the third job titled Etiquette is named
        /// "Etiquette 3".
        /// </summary>
        static long numberPrint = 0;

        public bool IsFiltre { get { return false; } }

        public bool IsCOM { get { return false; } }

        #endregion
        #region semaphore
        /// <summary>
        /// Allows one _Flush at a time for this instance. Instances that share a DonneePort each
        /// have their own semaphore, so it does not order sends across them.
        /// </summary>
        SemaphoreSlim semaphoreFlush = new SemaphoreSlim(1, 1);
		#endregion

        #region Constructeur et initialisation
        public IPP()
        {
            //on invoke sur les events pour la compile, n'interresse que le plugin Filters
            if (PinChangedEventHandler != null)
                PinChangedEventHandler(null, new PinChangedEventArgs(null));
            if (ErreurPortEventHandler != null)
                ErreurPortEventHandler(null, new ErreurPortEventArgs(null));
            if (DataReceivedPortEventHandler != null)
                DataReceivedPortEventHandler(null, new DataReceivedPortEventArgs(null));

        }

        /// <summary>
        /// Stores the options without calling InitPort, so no type check runs here. Open, Close and
        /// FlushBlock all read _OptionIPP, so an instance built with the parameterless constructor
        /// needs OptionIPP or InitPort first.
        /// </summary>
        public IPP(TOptionIPP OptionIPP)
            : this()
        {

            this._OptionIPP = OptionIPP;
        }

        /// <summary>
        /// Accepts only a TOptionIPP whose TypeDePort is IPP. Anything else, null included, throws
        /// UEG_Exception and keeps the previous options.
        /// </summary>
        public void InitPort(TOptionPort OptionPort)
        {
            if (OptionPort is TOptionIPP && OptionPort.TypeDePort == TypeDePort.IPP)
                _OptionIPP = OptionPort as TOptionIPP;
            else
                throw new UEG_Exception(Erreur.E_TypeOptionPort, GetType().Name);
        }

        public TOptionIPP OptionIPP
        {
            get
            {
                return _OptionIPP;
            }
            set
            {
                // The field is assigned before InitPort checks it. If the check throws, because
                // TypeDePort is not IPP, the rejected options stay in place.
                _OptionIPP = value;
                this.InitPort(_OptionIPP);
            }
        }
        #endregion

        #region Evenement
        /// <summary>
        /// Gestion sur les erreurs evenement sur une Classe de type xPort
        /// <remarks>
        /// cette evenement est souvent appelle dans le cas d'un port USB disparition du signale Dtr (Data terminal Ready)
        /// </remarks>
        /// </summary>
        public event EventHandler<ErreurPortEventArgs> ErreurPortEventHandler;

        /// <summary>
        /// Gestion sur les donnees recu sur une Classe de type xPort
        /// <remarks>
        /// cette evenement est inutile car cette port sert en écriture
        /// </remarks>
        /// </summary>
        public event EventHandler<DataReceivedPortEventArgs> DataReceivedPortEventHandler;

        /// <summary>
        /// Gestion sur les Signaux port COM sur une Classe de type xPort
        /// <remarks>
        /// cette evenement est inutile car il ne permet pas de recevoir les signaux d'un port Usb sur la COM virtuelle
        /// </remarks>
        /// </summary>
        public event EventHandler<PinChangedEventArgs> PinChangedEventHandler;
        #endregion

        #region Fonction privée
        /// <summary>
        /// Marks the current _DonneePort open on the configured URI. It throws E_Open_False when
        /// Open(Uri) returns false, that is, when the DonneePort was already open.
        /// </summary>
        private void _Open()
        {
            if (!Open(_OptionIPP.GetUri()))
                throw new UEG_Exception(Erreur.E_Open_False);
        }

        #endregion

        /// <summary>
        /// Only records the URI and sets _Open; the printer is not contacted. An unreachable
        /// printer therefore shows up only at the first flush.
        /// </summary>
        public virtual Boolean Open(Uri Uri)
        {
            if (_DonneePort._Open)
                return false;
            try
            {
                _DonneePort.UriIpp = Uri;
                _DonneePort._Open = true;
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Enters _Mutex, which only Close releases, then attaches this instance to the registry
        /// entry for PortName under _MutexOpen. An entry with Cpt above 0 shares its DonneePort,
        /// reopens it if closed, and adds one. An entry with Cpt 0 or less gets a fresh DonneePort
        /// and Cpt 1. With no entry, this instance's own _DonneePort is opened and registered with
        /// Cpt 1. Example: two instances on the same URI, opened in turn, leave Cpt at 2 with one
        /// shared buffer.
        /// </summary>
        public virtual void Open()
        {
            System.Threading.Monitor.Enter(_Mutex);
            lock (_MutexOpen)
            {

                if (_OpenPort.ContainsKey(_OptionIPP.PortName))
                {
                    if (_OpenPort[_OptionIPP.PortName].Cpt > 0)
                    {
                        _DonneePort = _OpenPort[_OptionIPP.PortName].Donneeport;
                        if (!_OpenPort[_OptionIPP.PortName].Donneeport._Open)
                            _Open();
                        _OpenPort[_OptionIPP.PortName].Cpt += 1;
                    }
                    else
                    {
                        // Replaces the DonneePort left by the last Close, whose MemoryStream
                        // _close disposed.
                        _DonneePort = _OpenPort[_OptionIPP.PortName].Donneeport = new DonneePort();
                        _Open();
                        _OpenPort[_OptionIPP.PortName].Cpt = 1;
                    }
                }
                else
                {
                    // The flush counter restarts only when this instance is the first to register
                    // the URI; the shared branches keep its current value.
                    cptFlush = 0;
                    _Open();
                    GestionPort p = new GestionPort();
                    p.Cpt = 1;
                    p.Donneeport = _DonneePort;
                    _OpenPort.Add(_OptionIPP.PortName, p);
                }
            }
        }

        /// <summary>
        /// Decrements the use count and runs _close only when the count reaches zero or less while
        /// the DonneePort is still open. Earlier Closes therefore leave the buffer unsent. A port
        /// with no registry entry that reports IsOpen is closed directly. The finally always exits
        /// _Mutex, which throws SynchronizationLockException if this thread did not call Open.
        /// </summary>
        public override void Close()
        {
            try
            {
                lock (_MutexOpen)
                {
                    if (_OpenPort.ContainsKey(_OptionIPP.PortName))
                    {
                        _OpenPort[_OptionIPP.PortName].Cpt--;
                        if (_OpenPort[_OptionIPP.PortName].Cpt <= 0 && _OpenPort[_OptionIPP.PortName].Donneeport._Open)
                            _close();
                    }
                    else if (IsOpen)
                    {
                        _close();
                    }

                }
            }
            finally
            {
                Monitor.Exit(_Mutex);
            }

        }

        /// <summary>
        /// Sends whatever is still buffered, then closes the base port and disposes the shared
        /// MemoryStream. If PortName has no registry entry the lookup throws, and the outer catch
        /// just calls base.Close().
        /// </summary>
        private void _close()
        {
            if (_DonneePort._Open)
            {
                try
                {
                    var donneePort = _OpenPort[_OptionIPP.PortName].Donneeport;
                    // This IsErreur belongs to the instance, while the send outcome is recorded on
                    // donneePort.IsErreur. An empty buffer skips the send.
                    if (donneePort.MemoryStream.Length > 0 && !IsErreur)
                    {
                        try
                        {
                            // Passes the live buffer and no progress object, so this last send
                            // cannot be cancelled. Task.WaitAll wraps any failure in an
                            // AggregateException, and the catch marks the DonneePort in error.
                            Task.WaitAll(_Flush(donneePort.UriIpp, donneePort.MemoryStream, donneePort,null));
                        }
                        catch
                        {
                            donneePort.IsErreur = true;
                        }
						finally
						{
                            // Waits one second after the send attempt before base.Close(), whether
                            // the send succeeded or failed.
                            Thread.Sleep(1000);
                            base.Close();
                        }

                    }
                    else
                        base.Close();
                    donneePort.MemoryStream.Close();
                    donneePort.MemoryStream.Dispose();
                }
                catch
                {
                    base.Close();
                }
            }
        }

        /// <summary>
        /// Does nothing; bytes are sent only by FlushBlock and Close.
        /// </summary>
        public override void Flush()
        {
        }

        /// <summary>
        /// cptFlush is incremented before the test, so unless full is true a send happens every
        /// second call. Call one leaves cptFlush at 1 and sends nothing; call two reaches 2, sends,
        /// and resets it to 0. An empty buffer never sends. The call blocks until _Flush ends.
        /// </summary>
        public override void FlushBlock(ProgressTraitment ProgressTraitment, Boolean full)
        {
            cptFlush++;
            // Reads the registry without _MutexOpen. It throws KeyNotFoundException when PortName
            // has no entry, so Open must have run first.
            var donneePort = _OpenPort[_OptionIPP.PortName].Donneeport;
            if (donneePort.MemoryStream.Length > 0 && (cptFlush > 1 | full))
            {
                cptFlush = 0;
                // Once the DonneePort is in error nothing more is sent. The counter is already
                // reset and the buffer is kept, so later writes keep adding to it.
                if (donneePort.IsErreur)
                    return;
                MemoryStream memoryStream = donneePort.MemoryStream;
                // Swaps in an empty 10 KB buffer before sending. Later Write calls go to the new
                // buffer while _Flush sends and disposes the old one.
                donneePort.MemoryStream = new MemoryStream(10 * 1024);
                // Blocks this thread until the job is sent or fails; a failure surfaces here as an
                // AggregateException.
                Task.WaitAll(_Flush(donneePort.UriIpp, memoryStream, donneePort, ProgressTraitment));
            }
        }
        /// <summary>
        /// Sends one buffer as one IPP print job under semaphoreFlush. The semaphore wait sits
        /// before the try, so a cancelled wait throws without reaching Release. Once sending
        /// starts, the inner finally disposes memoryStream and marks dp in error unless
        /// PrintJobAsync succeeded.
        /// </summary>
        private async Task _Flush(Uri uri, MemoryStream memoryStream, DonneePort dp,ProgressTraitment ProgressTraitment)
        {
            // Without a progress object the token is default, which never cancels.
            var cancellation = ProgressTraitment?.CancellationToken ?? default;

            await semaphoreFlush.WaitAsync(cancellation);

            try
            {
                // Titre is changed in place, so the default title stays for later jobs.
                if(Titre=="" || Titre==null)
                {
                    Titre = "Etiquette";
                }
                // Checked again after the semaphore wait, because an earlier send may have failed
                // in the meantime.
                if (dp.IsErreur)
                    return;
                if (memoryStream.Length > 0)
                {
                    var success = false;
                    // Counted before sending, so a failed job still uses up a number.
                    numberPrint++;
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    using (var client = new SharpIppClient())
                    {
                        try
                        {
                            // Each retry reuses this request and its stream. The bytes go as
                            // application/octet-stream with one copy, one side, portrait and 600
                            // dpi. IppAttributeFidelity false lets the printer ignore attributes
                            // it does not support, as the IPP standard defines.
                            var request = new PrintJobRequest
                            {
                                Document = memoryStream,
                                OperationAttributes = new PrintJobOperationAttributes
                                {
                                    PrinterUri = uri,
                                    DocumentName = Titre + " "+ numberPrint.ToString(),
                                    DocumentFormat = "application/octet-stream",
                                    Compression = SharpIpp.Protocol.Models.Compression.none,
                                    DocumentNaturalLanguage = "en",
                                    JobName = Titre + " " + numberPrint.ToString(),
                                    IppAttributeFidelity = false
                                },
                                JobTemplateAttributes = new JobTemplateAttributes
                                {
                                    Copies = 1,
                                    MultipleDocumentHandling = SharpIpp.Protocol.Models.MultipleDocumentHandling.singleDocument,
                                    Finishings = SharpIpp.Protocol.Models.Finishings.none,
                                    PageRanges = new SharpIpp.Protocol.Models.Range[] { new(1, 1) },
                                    Sides = SharpIpp.Protocol.Models.Sides.onesided,
                                    NumberUp = 1,
                                    OrientationRequested = SharpIpp.Protocol.Models.Orientation.portrait,
                                    PrinterResolution = new SharpIpp.Protocol.Models.Resolution(600, 600, SharpIpp.Protocol.Models.ResolutionUnit.dotsPerInch),
                                    PrintQuality = SharpIpp.Protocol.Models.PrintQuality.normal
                                }
                            };
                            int retryCount = 0; // Pour limiter les tentatives
                            // Allows up to 30 attempts 3 seconds apart, about 87 seconds of
                            // waiting, before the user is asked. A Yes answer starts another 30.
                            while (!success && retryCount < 30)
                            {
                                try
                                {
                                    // CancelCheck throws CancelException when the user has
                                    // cancelled. That ends the loop, and the port is left in
                                    // error.
                                    ProgressTraitment?.CancelCheck();

                                    // Rewinds before every attempt, since a failed attempt may
                                    // have read part of the stream.
                                    memoryStream.Seek(0, SeekOrigin.Begin);
                                    await client.PrintJobAsync(request,cancellation).ConfigureAwait(false);
                                    success = true;
                                }
                                catch (CancelException ce)
                                {
                                    // Marking the error makes later FlushBlock and _Flush calls on
                                    // this DonneePort return without sending.
                                    dp.IsErreur= true;
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    // A cancellation during the delay throws out of this catch and
                                    // ends _Flush. The finally then marks the port in error.
                                    retryCount++;
                                    if (retryCount < 30)
                                    {
                                        // Attendre avant de réessayer
                                        await Task.Delay(3000, cancellation).ConfigureAwait(false);
                                    }
                                    else
                                    {
                                        // With no uiControl, or if nobody answers within the hour,
                                        // execution falls through to mark the error and throw.
                                        if (uiControl != null)
                                        {
                                            bool reponse = false;
                                            using (ManualResetEvent threadSync = new ManualResetEvent(false))
                                            {
                                                // Invoquer sur le thread UI
                                                uiControl.Invoke((MethodInvoker)delegate
                                                {
                                                    DialogResult result = MessageBox.Show(
                                                        uiControl,
                                                        $"Souhaitez-vous continuer l'impression [{Titre}] ?",
                                                        "Confirmation",
                                                        MessageBoxButtons.YesNo,
                                                        MessageBoxIcon.Question);

                                                    // Stocker la réponse
                                                     reponse = result == DialogResult.Yes;

                                                    // Signaler que l'interaction est terminée
                                                    threadSync.Set();
                                                });

                                                // Attendre la fin de l'interaction utilisateur
                                                if (threadSync.WaitOne(TimeSpan.FromHours(1)))
                                                {
                                                    // Yes restarts the 30-attempt cycle with the same
                                                    // request. No marks the error and throws with the
                                                    // last exception's message.
                                                    if (reponse == true)
                                                    {
                                                        // Réinitialiser pour recommencer l'essai
                                                        retryCount = 0;
                                                        continue; // Retourner au début de la boucle
                                                    }
                                                    else
                                                    {
                                                        {
                                                            dp.IsErreur = true;
                                                            throw new Exception("Erreur d'impression : " + ex.Message);
                                                        }
                                                    }

                                                }

                                            }
                                        }
                                        dp.IsErreur = true;
                                        throw new Exception("Erreur d'impression : " + ex.Message);
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // Runs on success, failure and cancellation. The stream is either the
                            // one FlushBlock detached or the live one passed from _close.
                            memoryStream.Close();
                            client.Dispose();
                            memoryStream.Dispose();
                            if (!success)
                            {
                                dp.IsErreur = true;
                            }
                        }
                    }
                }
            }
            finally
            {
                semaphoreFlush.Release();
            }
        }
            #region Fonctions non utilisations pour les imprimantes
            /// <summary>
            /// Fixed answers: the receive threshold is 0 and ControlWrite reports false.
            /// </summary>
            public virtual int ReceivedBytesThreshold()
        {
            return 0;
        }

        public virtual Boolean ControlWrite()
        {
            return false;
        }
        #endregion

        #region Fonction standard port COM
        /// <summary>
        /// Accepts the value and ignores it.
        /// </summary>
        public void Timeout(int value)
        {
        }


        #region Write

        /// <summary>
        /// Appends to the shared DonneePort.MemoryStream, so instances sharing a URI interleave
        /// their bytes in one buffer. Open must first point _DonneePort at the registered
        /// DonneePort.
        /// </summary>
        public override void Write(byte donnee)
        {
            _DonneePort.MemoryStream.WriteByte(donnee);

        }
        /// <summary>
        /// The cast keeps only the low byte: U+00E9 becomes 0xE9, while U+20AC becomes 0xAC.
        /// </summary>
        public override void Write(char donnee)
        {
            _DonneePort.MemoryStream.WriteByte((byte)donnee);
        }

        /// <summary>
        /// Uses Encoding.Default, which can give several bytes per character. A string and the same
        /// text written as char[] can therefore produce different bytes for non-ASCII characters.
        /// </summary>
        public override void Write(string donnee)
        {
            byte[] octet = System.Text.Encoding.Default.GetBytes(donnee);
            _DonneePort.MemoryStream.Write(octet, 0, octet.Length);
        }

        public override void Write(byte[] donnee)
        {
            _DonneePort.MemoryStream.Write(donnee, 0, donnee.Length);
        }

        /// <summary>
        /// Applies the same one-byte-per-char truncation as Write(char), collected into one array
        /// so it is written in a single call.
        /// </summary>
        public override void Write(char[] donnee)
        {
            byte[] buf = new byte[donnee.Length];
            var indice = 0;
            foreach (Char c in donnee)
            {
                buf[indice] = (byte)c;
                indice += 1;
            }

            _DonneePort.MemoryStream.Write(buf, 0, buf.Length);
        }

        /// <summary>
        /// Ends the line with a bare line feed and no carriage return.
        /// </summary>
        public override void WriteLine(string donnee)
        {
            Write(donnee + "\n");
        }



        #endregion
        #endregion
    }

    #region classe Optionnelle
    /// <summary>
    /// Serializable options for IPP. The single URI string serves as the target, as PortName and as
    /// the registry key.
    /// </summary>
    [Serializable]
    public class TOptionIPP : TOptionPort
    {
        private string _Uri = "ipp://192.168.1.77:631";
        /// <summary>
        /// Restores the default when _Uri is null. new Uri throws UriFormatException for text that
        /// is not an absolute URI, and that exception surfaces from Open.
        /// </summary>
        public Uri GetUri()
        {
            if (_Uri == null)
                //Valeur par defaut
                _Uri = "ipp://192.168.1.77:631";
            return new Uri(_Uri);
        }

        /// <summary>
        /// Stores the URI's canonical text, which can differ from what was typed (for example, a
        /// trailing slash gets added). That changes PortName and therefore the registry key.
        /// </summary>
        public void SetUri(Uri value)
        {
            _Uri = value.ToString();
        }

        /// <summary>
        /// Shares the field with the URI, so setting PortName also changes the target printer.
        /// </summary>
        public string PortName
        {
            get
            {
                return _Uri;
            }
            set
            {
                _Uri = value;
            }
        }

        /// <summary>
        /// Each call builds a new IPP port that holds this same option object.
        /// </summary>
        public override IPort CreatePort()
        {
            return new IPP(this);
        }

        public TOptionIPP()
            : base()
        {
            // Sets TypeDePort to IPP so that IPP.InitPort accepts these options.
            TypeDePort = TypeDePort.IPP;
        }

        public override string ParamToString()
        {
            return LoadPack.StringFormat("IP {0}", _Uri.ToString());
        }

        public override TypePortParam TypePortParam
        {
            get { return TypePortParam.IPP; }
        }

        public override bool IsParametrage { get { 
                return true; 
            } }

        /// <summary>
        /// Sends a fixed test file from local disk to the printer and waits for it. Any failure
        /// returns false: a missing file, an invalid URI or an unreachable printer.
        /// </summary>
        public override Boolean TestPort()
        {
            try
            {
                TestPortAsync(GetUri()).Wait();
            }
            catch
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Sends the file as a single job with the same attributes as IPP._Flush, but with no retry
        /// and no cancellation. FileMode.Open requires the file to exist.
        /// </summary>
        public async Task TestPortAsync(Uri printerUri)
        {
            var client = new SharpIppClient();
            using (FileStream stream = File.Open("C:\\var\\Rensaren\\tmp\\zebrafic.txt", FileMode.Open))
            {
                try
                {
                    var request = new PrintJobRequest
                    {
                        Document = stream,
                        OperationAttributes = new PrintJobOperationAttributes
                        {
                            PrinterUri = printerUri,
                            DocumentName = "Etiquette test",
                            DocumentFormat = "application/octet-stream",
                            Compression = SharpIpp.Protocol.Models.Compression.none,
                            DocumentNaturalLanguage = "en",
                            JobName = "Etiquette test",
                            IppAttributeFidelity = false
                        },
                        JobTemplateAttributes = new JobTemplateAttributes
                        {
                            Copies = 1,
                            MultipleDocumentHandling = SharpIpp.Protocol.Models.MultipleDocumentHandling.singleDocument,
                            Finishings = SharpIpp.Protocol.Models.Finishings.none,
                            PageRanges = new SharpIpp.Protocol.Models.Range[] { new(1, 1) },
                            Sides = SharpIpp.Protocol.Models.Sides.onesided,
                            NumberUp = 1,
                            OrientationRequested = SharpIpp.Protocol.Models.Orientation.portrait,
                            PrinterResolution = new SharpIpp.Protocol.Models.Resolution(600, 600, SharpIpp.Protocol.Models.ResolutionUnit.dotsPerInch),
                            PrintQuality = SharpIpp.Protocol.Models.PrintQuality.normal
                        }
                    };
                    await client.PrintJobAsync(request).ConfigureAwait(false);
                }
                finally
                {
                    stream.Close();
                }
            }
        }
    }
    #endregion

    #region Imprimante
    /// <summary>
    /// Raw network printing variant. Open connects a TcpClient to the URI's host and port, Writes
    /// buffer in memory, and each flush copies the buffer to DonneePort.stream.
    /// </summary>
    public class IP : OpenPort.xPort, IPort
    {
        public static int NbImprimante = 10;

        #region mutex 
        /// <summary>
        /// Entered by Open and released by Close, or by _Open when connecting fails.
        /// </summary>
        private readonly object _Mutex = new object();
        #endregion

        #region variable membre
        private TOptionIP _OptionIP;
        /// <summary>
        /// Flush Block
        /// </summary>
        private int cptFlush = 0;
        static readonly object _MutexOpen = new object();
        /// <summary>
        /// Registry separate from IPP's, keyed by TOptionIP.PortName and shared by all IP
        /// instances.
        /// </summary>
        static Dictionary<string, GestionPort> _OpenPort = new Dictionary<string, GestionPort>();
        private class GestionPort
        {
            public DonneePort Donneeport;
            public int Cpt;
        }

        static long numberPrint = 0;

     
        public bool IsCOM { get { return false; } } 
        #endregion

        #region Constructeur et initialisation
        public IP()
        {
            //on invoke sur les events pour la compile, n'interresse que le plugin Filters
            if (PinChangedEventHandler != null)
                PinChangedEventHandler(null, new PinChangedEventArgs(null));
            if (ErreurPortEventHandler != null)
                ErreurPortEventHandler(null, new ErreurPortEventArgs(null));
            if (DataReceivedPortEventHandler != null)
                DataReceivedPortEventHandler(null, new DataReceivedPortEventArgs(null));

        }
        /// <summary>
        /// Stores the options without InitPort validation, as in IPP.
        /// </summary>
        public IP(TOptionIP OptionIP)
            : this()
        {

            this._OptionIP = OptionIP;
        }

        /// <summary>
        /// Accepts only a TOptionIP whose TypeDePort is IP; anything else throws UEG_Exception.
        /// </summary>
        public void InitPort(TOptionPort OptionPort)
        {
            if (OptionPort is TOptionIP && OptionPort.TypeDePort == TypeDePort.IP)
                _OptionIP = OptionPort as TOptionIP;
            else
                throw new UEG_Exception(Erreur.E_TypeOptionPort, GetType().Name);
        }

        public TOptionIP OptionIP
        {
            get
            {
                return _OptionIP;
            }
            set
            {
                _OptionIP = value;
                this.InitPort(_OptionIP);
            }
        }

        public bool IsFiltre { get { 
                return false; 
            } }
        #endregion

        #region Evenement
        /// <summary>
        /// Gestion sur les erreurs evenement sur une Classe de type xPort
        /// <remarks>
        /// cette evenement est souvent appelle dans le cas d'un port USB disparition du signale Dtr (Data terminal Ready)
        /// </remarks>
        /// </summary>
        public event EventHandler<ErreurPortEventArgs> ErreurPortEventHandler;

        /// <summary>
        /// Gestion sur les donnees recu sur une Classe de type xPort
        /// <remarks>
        /// cette evenement est inutile car cette port sert en écriture
        /// </remarks>
        /// </summary>
        public event EventHandler<DataReceivedPortEventArgs> DataReceivedPortEventHandler;

        /// <summary>
        /// Gestion sur les Signaux port COM sur une Classe de type xPort
        /// <remarks>
        /// cette evenement est inutile car il ne permet pas de recevoir les signaux d'un port Usb sur la COM virtuelle
        /// </remarks>
        /// </summary>
        public event EventHandler<PinChangedEventArgs> PinChangedEventHandler;
        #endregion

        #region Fonction privée
        /// <summary>
        /// Exits _Mutex before throwing E_Open_False, so a failed connection does not leave the
        /// instance lock held.
        /// </summary>
        private void _Open()
        {
            if (!Open(_OptionIP.GetUri()))
            {
                Monitor.Exit(_Mutex);
                throw new UEG_Exception(Erreur.E_Open_False);
            }
        }
		#endregion

		#region semaphore
        SemaphoreSlim semaphoreFlush = new SemaphoreSlim(1, 1);
		#endregion
        /// <summary>
        /// Connects at once: the TcpClient(host, port) constructor resolves and connects
        /// synchronously, so an unreachable printer returns false here. Only Host and Port are
        /// used, so the scheme plays no part.
        /// </summary>
        public virtual Boolean Open(Uri Uri)
        {
            if (_DonneePort._Open)
                return false;
            try
            {
                _DonneePort.tcpClient = new System.Net.Sockets.TcpClient(Uri.Host, Uri.Port);
                _DonneePort._Open = true;
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// cptFlush is at least 1 after the increment, so unlike IPP every call with buffered bytes
        /// sends, whether or not full is set.
        /// </summary>
        public override void FlushBlock(ProgressTraitment ProgressTraitment, Boolean full)
        {

            cptFlush++;
            var donneePort = _OpenPort[_OptionIP.PortName].Donneeport;
            if (donneePort.MemoryStream.Length > 0 && (cptFlush > 0 | full))
            {
                cptFlush = 0;
                // In error, nothing is sent and the buffer is kept for later writes.
                if (donneePort.IsErreur)
                    return;
                MemoryStream memoryStream = donneePort.MemoryStream;
                // Writes go to the new 10 KB buffer while the detached one is copied out and
                // disposed.
                donneePort.MemoryStream = new MemoryStream(10 * 1024);
                Task.WaitAll(_Flush(donneePort.UriIpp, memoryStream, donneePort, ProgressTraitment));
            }

        }
        /// <summary>
        /// Copies one buffer to dp.stream under semaphoreFlush. It uses the same 30-attempt,
        /// 3-second retry and Yes/No prompt as IPP._Flush.
        /// </summary>
        private async Task _Flush(Uri uri, MemoryStream memoryStream, DonneePort dp, ProgressTraitment ProgressTraitment)
        {
            var cancellation = ProgressTraitment?.CancellationToken ?? default;

            // Attendre que le sémaphore soit libre
            await semaphoreFlush.WaitAsync(cancellation);

            try
            {
                if (dp.IsErreur)
                    return;
                if (memoryStream.Length > 0)
                {
                    var success = false;
                    numberPrint++;
                    memoryStream.Seek(0, SeekOrigin.Begin);

                    try
                    {
                        int retryCount = 0; // Pour limiter les tentatives

                        while (!success && retryCount < 30)
                        {
                            try
                            {
                                // Vérifier si l'utilisateur a annulé
                                ProgressTraitment?.CancelCheck();

                                // Tenter l'impression
                                memoryStream.Seek(0, SeekOrigin.Begin);
                                // Copies in 10240-byte chunks with the flush token. A cancelled
                                // copy throws OperationCanceledException, which the general catch
                                // counts as a failed attempt.
                                await memoryStream.CopyToAsync(dp.stream, 10240, cancellation).ConfigureAwait(false);
                                success = true; // Impression réussie
                            }
                            catch (CancelException ce)
                            {
                                // L'utilisateur a annulé
                                dp.IsErreur = true;
                                break;
                            }
                            catch (Exception ex)
                            {
                                // A cancelled token makes the following Task.Delay throw out of
                                // this catch, which ends _Flush.
                                retryCount++; // Incrémenter le compteur d'essais
                                if (retryCount < 30)
                                {
                                    // Attendre avant de réessayer
                                    await Task.Delay(3000, cancellation).ConfigureAwait(false);
                                }
                                else
                                {
                                    if (uiControl != null)
                                    {
                                        bool reponse = false;
                                        using (ManualResetEvent threadSync = new ManualResetEvent(false))
                                        {
                                            // Invoquer sur le thread UI
                                            uiControl.Invoke((MethodInvoker)delegate
                                            {
                                                DialogResult result = MessageBox.Show(
                                                    uiControl,
                                                    $"Souhaitez-vous continuer l'impression [{Titre}] ?",
                                                    "Confirmation",
                                                    MessageBoxButtons.YesNo,
                                                    MessageBoxIcon.Question);

                                                // Stocker la réponse
                                                reponse = result == DialogResult.Yes;

                                                // Signaler que l'interaction est terminée
                                                threadSync.Set();
                                            });

                                            // Attendre la fin de l'interaction utilisateur
                                            if (threadSync.WaitOne(TimeSpan.FromHours(1)))
                                            {
                                                if (reponse == true)
                                                {
                                                    // Réinitialiser pour recommencer l'essai
                                                    retryCount = 0;

                                                    // A Yes answer reconnects: the old TcpClient is
                                                    // closed and a new one is opened on the option's URI
                                                    // before the retry. If that connection throws, the
                                                    // exception leaves _Flush.
                                                    Uri uriImprimante = _OptionIP.GetUri();
                                                    _DonneePort.tcpClient?.Close();
                                                    _DonneePort.tcpClient = new System.Net.Sockets.TcpClient(uriImprimante.Host, uriImprimante.Port);

                                                    continue; // Retourner au début de la boucle
                                                }
                                                else
                                                {
                                                    {
                                                        dp.IsErreur = true;
                                                        throw new Exception("Erreur d'impression : " + ex.Message);
                                                    }
                                                }

                                            }

                                        }
                                    }

                                    dp.IsErreur = true;
                                    throw new Exception("Erreur d'impression : " + ex.Message);
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Disposes the sent buffer and marks dp in error unless the copy
                        // succeeded.
                        memoryStream.Close();
                        memoryStream.Dispose();

                        if (!success)
                        {
                            dp.IsErreur = true;
                        }
                    }
                }
            }
            finally
            {
                // Libérer le sémaphore après l'opération
                semaphoreFlush.Release();
            }
        }

        #region Ouverture et Fermeture du port
        /// <summary>
        /// Uses the same registry cases as IPP.Open. Each branch that calls _Open connects a new
        /// TcpClient, and _Mutex is released only if that fails.
        /// </summary>
        public virtual void Open()
        {

            System.Threading.Monitor.Enter(_Mutex);
            lock (_MutexOpen)
            {

                if (_OpenPort.ContainsKey(_OptionIP.PortName))
                {
                    if (_OpenPort[_OptionIP.PortName].Cpt > 0)
                    {
                        _DonneePort = _OpenPort[_OptionIP.PortName].Donneeport;
                        if (!_OpenPort[_OptionIP.PortName].Donneeport._Open)
                            _Open();
                        _OpenPort[_OptionIP.PortName].Cpt += 1;
                    }
                    else
                    {
                        _DonneePort = _OpenPort[_OptionIP.PortName].Donneeport = new DonneePort();
                        _Open();
                        _OpenPort[_OptionIP.PortName].Cpt = 1;
                    }
                }
                else
                {
                    _Open();
                    GestionPort p = new GestionPort();
                    p.Cpt = 1;
                    p.Donneeport = _DonneePort;
                    _OpenPort.Add(_OptionIP.PortName, p);
                }
            }
        }
        /// <summary>
        /// _DonneePort._Open is tested first, so the count drops only while the port is open. With
        /// no registry entry for PortName, the lookup throws out of Close after the finally. The
        /// finally exits _Mutex only when this thread holds it.
        /// </summary>
        public override void Close()
        {
            try
            {
                lock (_MutexOpen)
                {
                    if (_DonneePort._Open && --_OpenPort[_OptionIP.PortName].Cpt <= 0)
                        try
                        {
                            var donneePort = _OpenPort[_OptionIP.PortName].Donneeport;
                            // At a count of zero or less, sends what is left with no progress
                            // object, then closes the base port with no pause, unlike IPP.
                            if (donneePort.MemoryStream.Length > 0 && !IsErreur)
                            {
                                try
                                {
                                    Task.WaitAll(_Flush(donneePort.UriIpp, donneePort.MemoryStream, donneePort, null));
                                }
                                catch
                                {
                                    donneePort.IsErreur = true;
                                }
                                finally
                                {
                                    base.Close();
                                }

                            }
                            else
                                base.Close();
                            donneePort.MemoryStream.Close();
                            donneePort.MemoryStream.Dispose();
                        }
                        catch
                        {
                            base.Close();
                        }
                }
            }
            finally
            {
                if (Monitor.IsEntered(_Mutex))
                    Monitor.Exit(_Mutex);
            }
        }
        #endregion

        #region Fonction standard port COM
        public override void Flush()
        {
        }
        public virtual int ReceivedBytesThreshold()
        {
            return 0;
        }

        public virtual Boolean ControlWrite()
        {
            return false;
        }

        public void Timeout(int value)
        {
        }


        #region Write

        /// <summary>
        /// Buffers as in IPP.Write: bytes go to the shared MemoryStream and reach the printer only
        /// on FlushBlock or the last Close.
        /// </summary>
        public override void Write(byte donnee)
        {
            _DonneePort.MemoryStream.WriteByte(donnee);

        }
        public override void Write(char donnee)
        {
            _DonneePort.MemoryStream.WriteByte((byte)donnee);
        }

        public override void Write(string donnee)
        {
            // Encoding.Default may give several bytes per character, while char writes keep one
            // low byte each.
            byte[] octet = System.Text.Encoding.Default.GetBytes(donnee);
            _DonneePort.MemoryStream.Write(octet, 0, octet.Length);
        }

        public override void Write(byte[] donnee)
        {
            _DonneePort.MemoryStream.Write(donnee, 0, donnee.Length);
        }

        public override void Write(char[] donnee)
        {
            byte[] buf = new byte[donnee.Length];
            var indice = 0;
            foreach (Char c in donnee)
            {
                buf[indice] = (byte)c;
                indice += 1;
            }

            _DonneePort.MemoryStream.Write(buf, 0, buf.Length);
        }

        public override void WriteLine(string donnee)
        {
            // Adds a bare line feed.
            Write(donnee + "\n");
        }
        #endregion
        #endregion
    }
    #endregion

    #region classe Optionnelle
    /// <summary>
    /// Options for IP. The URI text is also PortName and the registry key, and only its host and
    /// port are used when connecting.
    /// </summary>
    [Serializable]
    public class TOptionIP : TOptionPort
    {
        private string _Uri = "http://127.0.0.1:9100";
        public Uri GetUri()
        {
            // Restores the default when _Uri is null; invalid text makes new Uri throw
            // UriFormatException.
            if (_Uri == null) 
                //Valeur par defaut
                _Uri = "http://127.0.0.1:9100";
            return new Uri(_Uri);
        }

        public void SetUri(Uri value)
        {
            // Stores the canonical text, which changes PortName and so the registry key.
            _Uri= value.ToString();
        }

        public string PortName
        {
            get
            {
                return _Uri;
            }
            set
            {
                _Uri = value;
            }
        }

        public override IPort CreatePort()
        {
            return new IP(this);
        }

        public TOptionIP()
            : base()
        {
            // Sets TypeDePort to IP so that IP.InitPort accepts these options.
            TypeDePort = TypeDePort.IP;
        }

        public override string ParamToString()
        {
            return LoadPack.StringFormat("IP {0}", _Uri.ToString());
        }

        public override TypePortParam TypePortParam
        {
            get { return TypePortParam.IP; }
        }

        public override bool IsParametrage { get { return true; } }
    }
    #endregion
}
