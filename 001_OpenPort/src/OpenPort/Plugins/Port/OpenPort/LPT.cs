/*
 * Manages a parallel port shared by name. LPT instances built with the same TOptionLPT.PortName
 * share one DonneePort through a static registry with a use count, and the base port is closed
 * only when the last user closes it. Open takes the instance mutex and Close releases it, so both
 * run on one thread. TOptionLPT holds the port name and creates the port.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using TemplateObjet;
using logger;
using LoadResources;


namespace Port
    {
    /// <summary>
    /// Reports IsFiltre true, unlike IPP and IP. Opening and closing go through the base port by
    /// name.
    /// </summary>
    public class LPT : OpenPort.xPort, IPort
    {
        #region mutex 
        /// <summary>
        /// Entered by Open and released by Close, or by _Open when opening fails.
        /// </summary>
        private readonly object _Mutex = new object();
        #endregion

        #region variable membre
        private TOptionLPT _OptionLPT;

        static readonly object _MutexOpen = new object();
        /// <summary>
        /// Keyed by PortName: two instances on LPT1 share one entry, whose Cpt counts the opens not
        /// yet closed.
        /// </summary>
        static Dictionary<string, GestionPort> _OpenPort = new Dictionary<string, GestionPort>();
        private class GestionPort
        {
            public DonneePort Donneeport;
            public int Cpt;
        }

        public bool IsFiltre { get { return true; } }

        public bool IsCOM { get { return false; } }

        #endregion

        #region Constructeur et initialisation
        public LPT()
        {
            //on invoke sur les events pour la compile, n'interresse que le plugin Filters
            if (PinChangedEventHandler != null)
                PinChangedEventHandler(null, new PinChangedEventArgs(null));
            if (ErreurPortEventHandler != null)
                ErreurPortEventHandler(null, new ErreurPortEventArgs(null));
            if (DataReceivedPortEventHandler != null)
                DataReceivedPortEventHandler(null, new DataReceivedPortEventArgs(null));
        }

        public LPT(TOptionLPT OptionLPT)
            : this()
        {
            // Assigns through the OptionLPT property, so InitPort validates the options at
            // construction and throws on a wrong type.
            this.OptionLPT = OptionLPT;
        }
        
        /// <summary>
        /// Accepts only a TOptionLPT whose TypeDePort is LPT; anything else throws UEG_Exception.
        /// </summary>
        public void InitPort(TOptionPort OptionPort)
        {
            if (OptionPort is TOptionLPT && OptionPort.TypeDePort == TypeDePort.LPT)
                _OptionLPT = OptionPort as TOptionLPT;
            else
                throw new UEG_Exception(Erreur.E_TypeOptionPort, GetType().Name);
        }

        public TOptionLPT OptionLPT
        { 
            get
            {
                return _OptionLPT ;
            }
            set
            {
                _OptionLPT = value;
                this.InitPort(_OptionLPT);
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
        /// Exits _Mutex before throwing E_Open_False, so a port that fails to open does not leave
        /// the instance lock held.
        /// </summary>
        private void _Open()
        {
            if (!Open(_OptionLPT.PortName))
            {
                Monitor.Exit(_Mutex);
                throw new UEG_Exception(Erreur.E_Open_False);
            }
        }
        #endregion

        #region Ouverture et Fermeture du port
        /// <summary>
        /// Runs under _MutexOpen. With Cpt above 0, it reuses the shared DonneePort, opens it if
        /// closed, and adds one. With Cpt 0 or less, it reuses the same DonneePort, not a fresh
        /// one, reopens it and sets Cpt to 1. With no entry, it opens this instance's DonneePort
        /// and registers it.
        /// </summary>
        public virtual void Open()
        {
            System.Threading.Monitor.Enter(_Mutex);
            lock (_MutexOpen)
            {
                
                if (_OpenPort.ContainsKey(_OptionLPT.PortName))
                {
                    
                    if (_OpenPort[_OptionLPT.PortName].Cpt > 0)
                        {
                        _DonneePort = _OpenPort[_OptionLPT.PortName].Donneeport;
                        if (!_OpenPort[_OptionLPT.PortName].Donneeport._Open)
                            _Open();
                        _OpenPort[_OptionLPT.PortName].Cpt += 1;
                    }
                    else
                    {
                        _DonneePort = _OpenPort[_OptionLPT.PortName].Donneeport;
                        _Open();
                        _OpenPort[_OptionLPT.PortName].Cpt = 1;
                    }
                }
                else
                {
                    _Open();
                    GestionPort p = new GestionPort();
                    p.Cpt = 1;
                    p.Donneeport = _DonneePort;
                    _OpenPort.Add(_OptionLPT.PortName, p);
                }
            }
        }


        /// <summary>
        /// Subtracts one and calls base.Close() once the count is zero or less while open. Two
        /// opens then two closes shut the port only on the second. A port with no entry that
        /// reports IsOpen is closed directly.
        /// </summary>
        public override void Close()
        {
            try
            {
                lock (_MutexOpen)
                {
                    if (_OpenPort.ContainsKey(_OptionLPT.PortName))
                    {
                        _OpenPort[_OptionLPT.PortName].Cpt -= 1;
                        if ((_OpenPort[_OptionLPT.PortName].Cpt) <= 0 && _OpenPort[_OptionLPT.PortName].Donneeport._Open)
                            base.Close();
                    }
                    else if (IsOpen)
                    {
                        base.Close();
                    }
                }
            }
            finally
            {
                // Exits only when this thread holds _Mutex, so a Close without a matching Open
                // does not throw here.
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


        #endregion     
    }

    #region classe Optionnelle
    [Serializable]
    public class TOptionLPT : TOptionPort
    {
        /// <summary>
        /// Serves both as the name passed to Open and as the registry key. Changing it after Open
        /// makes Close look up a different entry.
        /// </summary>
        public string PortName = "LPT1";

        public override IPort CreatePort()
        {
            return new LPT(this);
        }

        public TOptionLPT()
            : base()
        {
            // Sets TypeDePort to LPT so that LPT.InitPort accepts these options.
            TypeDePort = TypeDePort.LPT;
        }

        public override string ParamToString()
        {
            return LoadPack.StringFormat("Port {0}", PortName);
        }

        public override TypePortParam TypePortParam
        {
            get { return TypePortParam.Lpt; }
        }

        public override bool IsParametrage { get { return true; } }
    }
    #endregion
}
