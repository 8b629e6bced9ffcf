// Stand-in for the host ERP's base-setup business objects (ralrifen_GestionStock.Metier.BaseSetup): the collection
// that holds a date (MetierCollection, table collection) and the currencies with their rates (MetierMonnaiesParites,
// tables monnaies and magasin), read from PostgreSQL through the ContexteMetier. The called members only.
using System;
using RepGestionBase;
using RepGestionSQL;

namespace ralrifen_GestionStock.Metier.BaseSetup
{
    public static partial class MetierCollection // partial: more members in MetierModele.cs
    {
        /// <summary>La collection dont la période (date_debut..date_fin) contient la date ; 0 s'il n'y en a pas.
        /// (Le booléen de l'hôte n'a pas d'effet ici.)</summary>
        public static long AutoCollection(ContexteMetier Contexte, DateTime Date, bool Achat)
            => Contexte.SqlGet<long>("SELECT no_collection FROM collection WHERE {0} BETWEEN date_debut AND date_fin ORDER BY date_debut DESC, no_collection LIMIT 1",
                                     StringSQL.Litteral(Date.Date));
    }

    /// <summary>Une monnaie et son taux : le nombre d'unités de la monnaie pour une unité de la monnaie de référence.</summary>
    public class MetierMonnaiesParites
    {
        private long _No_Monnaies;
        private decimal _Taux;

        public static MetierMonnaiesParites Charger(ContexteMetier Contexte, long No_Monnaies)
        {
            MetierMonnaiesParites parites = null;
            Contexte.SQLReader("SELECT taux FROM monnaies WHERE no_monnaies = " + StringSQL.Litteral(No_Monnaies),
                               data => parites = new MetierMonnaiesParites { _No_Monnaies = No_Monnaies, _Taux = data.DataReader.GetDecimal(0) });
            return parites ?? throw new Exception(string.Format("La monnaie {0} n'existe pas", No_Monnaies));
        }

        /// <summary>La monnaie du magasin (magasin.no_monnaies).</summary>
        public static MetierMonnaiesParites ChargerMagasin(ContexteMetier Contexte, long No_Magasin)
            => Charger(Contexte, Contexte.SqlGet<long>("SELECT no_monnaies FROM magasin WHERE no_magasin = {0}", StringSQL.Litteral(No_Magasin)));

        public long GetPariteNoMonnaies() => _No_Monnaies;

        /// <summary>La valeur, exprimée dans cette monnaie, convertie dans la monnaie Destination.</summary>
        public decimal ToConvert(decimal Valeur, MetierMonnaiesParites Destination, int Decimales)
            => Math.Round(Valeur / _Taux * Destination._Taux, Decimales, MidpointRounding.AwayFromZero);
    }
}
