// Stand-in for the host ERP framework's port types (TemplateObjet: IPort, TOptionPort, TypeDePort, TypePortParam,
// ProgressTraitment, the port event-args; logger: UEG_Exception, Erreur, CancelException; LoadResources: LoadPack).
// Only the members that the OpenPort plug-in and the example call.
using System;
using System.Threading;
using logger;

namespace TemplateObjet
{
    public enum TypeDePort { IPP, IP, LPT }

    public enum TypePortParam { IPP, IP, Lpt }

    public interface IPort
    {
        void InitPort(TOptionPort OptionPort);
        void Open();
        void Write(byte[] donnee);
        void FlushBlock(ProgressTraitment ProgressTraitment, bool full);
        void Close();
    }

    [Serializable]
    public abstract class TOptionPort
    {
        public TypeDePort TypeDePort { get; protected set; }

        public abstract IPort CreatePort();

        public abstract string ParamToString();

        public abstract TypePortParam TypePortParam { get; }

        public abstract bool IsParametrage { get; }

        /// <summary>Un port sans test propre ne se teste pas.</summary>
        public virtual bool TestPort()
        {
            return false;
        }
    }

    public partial class ProgressTraitment
    {
        public CancellationToken CancellationToken { get; set; }

        public void CancelCheck()
        {
            if (CancellationToken.IsCancellationRequested)
                throw new CancelException();
        }
    }

    public class ErreurPortEventArgs : EventArgs
    {
        public ErreurPortEventArgs(string message) { Message = message; }
        public string Message { get; }
    }

    public class DataReceivedPortEventArgs : EventArgs
    {
        public DataReceivedPortEventArgs(byte[] donnees) { Donnees = donnees; }
        public byte[] Donnees { get; }
    }

    public class PinChangedEventArgs : EventArgs
    {
        public PinChangedEventArgs(string signal) { Signal = signal; }
        public string Signal { get; }
    }
}

namespace logger
{
    public enum Erreur { E_TypeOptionPort, E_Open_False }

    public class UEG_Exception : Exception
    {
        public UEG_Exception(Erreur erreur, params object[] args)
            : base(args.Length == 0 ? erreur.ToString() : erreur + " : " + string.Join(", ", args))
        {
            Erreur = erreur;
        }

        /// <summary>Erreur de numéro Code de l'hôte, ses arguments pour le message.</summary>
        public UEG_Exception(int Code, params object[] args)
            : base(Code + (args.Length == 0 ? "" : " : " + string.Join(", ", args)))
        {
        }

        public UEG_Exception(Exception Inner, int Code, params object[] args)
            : base(Code + (args.Length == 0 ? "" : " : " + string.Join(", ", args)), Inner)
        {
        }

        public Erreur Erreur { get; }
    }

    public class CancelException : Exception
    {
        public CancelException() : base("Traitement annulé") { }
    }
}

namespace LoadResources
{
    public static partial class LoadPack
    {
        public static string StringFormat(string format, params object[] args)
        {
            return string.Format(format, args);
        }
    }
}
