// Stand-in for the host ERP's system messages (ralrifen_Systeme.IMail.UMessage, MetierMsg.GetProfilsForSystemAlert, the
// profiles' cache, the cron task's attachments): a message is kept as a row of umessage, sent to the profiles subscribed
// to an alert type (profil, profil_alerte). The members that the showroom model creation calls only.
using System.Collections.Generic;
using System.Linq;
using RepGestionBase;
using RepGestionSQL;

namespace ralrifen_Systeme.IMail
{
    public class UMessageAttachment
    {
        public string Nom;
    }

    public class UMessage
    {
        private readonly List<string> _Destinataires = new List<string>();
        private readonly List<string> _PiecesJointes = new List<string>();
        public string BigBody { get; set; } = "";
        public string SmallBody { get; set; } = "";
        public string Subject { get; set; } = "";

        public void AddRecipients(string[] Destinataires) => _Destinataires.AddRange(Destinataires);
        public void AddAttachment(UMessageAttachment PieceJointe) => _PiecesJointes.Add(PieceJointe.Nom);

        /// <summary>Envoie le message : il est écrit dans umessage.</summary>
        public void SendNow(ContexteMetier Contexte, string Expediteur, bool Html, bool Immediat)
            => Contexte.Execute(string.Format("INSERT INTO umessage (expediteur, destinataires, sujet, resume, corps, piecesjointes) VALUES ({0}, {1}, {2}, {3}, {4}, {5})",
                StringSQL.Litteral(Expediteur), StringSQL.Litteral(string.Join(";", _Destinataires)), StringSQL.Litteral(Subject),
                StringSQL.Litteral(SmallBody), StringSQL.Litteral(BigBody), StringSQL.Litteral(string.Join(";", _PiecesJointes))));
    }
}

namespace ralrifen_Systeme.NomenclatureDefinitions.Static
{
    public enum TypeInfoSyst { ImportationSaisonnelle = 1 }
}

namespace ralrifen_Systeme.Nomenclatures
{
    public static class MetierMsg
    {
        /// <summary>Les numéros des profils abonnés à l'alerte, en plus de ceux donnés.</summary>
        public static IEnumerable<string> GetProfilsForSystemAlert(ContexteMetier Contexte, NomenclatureDefinitions.Static.TypeInfoSyst Type, List<string> Profils)
            => Profils.Concat(Contexte.SqlList<string>("SELECT no_profil FROM profil_alerte WHERE typeinfosyst = " + (int)Type));
    }
}

namespace TemplateObjet.SystemCaches
{
    public partial class SystemCache
    {
        public CacheProfils Profils => new CacheProfils(Magasins);
    }

    public class Profil
    {
        public string No;
        public string Nom;
    }

    public class CacheProfils
    {
        private readonly CacheMagasins _Magasins;
        internal CacheProfils(CacheMagasins Magasins) { _Magasins = Magasins; }

        public Profil GetByNo(string No, bool Vide)
            => new Profil { No = No, Nom = new ContexteMetier(_Magasins._Connection, null).SqlGet<string>("SELECT nom FROM profil WHERE no_profil = {0}", StringSQL.Litteral(No)) ?? "" };
    }
}

namespace TemplateObjet.API
{
    public partial class CronTacheRunOutArgs
    {
        public List<ralrifen_Systeme.IMail.UMessageAttachment> Attachments { get; set; }
    }
}
