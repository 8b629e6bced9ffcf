// Stand-in for the host ERP's replication (RepGestionBase.Replication): the instructions are executed at once
// as INSERT/UPDATE on the context's connection; a value "%nil%" stands for NULL.
using System.Collections.Generic;
using System.Linq;
using RepGestionSQL;

namespace RepGestionBase.Replication
{
    public partial class Field // partial: more members in ModeleHote.cs
    {
        public Field(string Nom, object Valeur)
        {
            this.Nom = Nom;
            this.Valeur = Valeur as string == "%nil%" ? null : Valeur;
        }
        public string Nom { get; }
        public object Valeur { get; set; }
    }

    public class Fields : List<Field>
    {
        public Field ReturnObject(string Nom) => this.FirstOrDefault(f => f.Nom == Nom);
    }

    /// <summary>Un lot d'instructions envoyé au réplicateur, exécuté sur la connexion donnée.</summary>
    public class Operation
    {
        public Instructions Instructions { get; } = new Instructions();
        public RepCommon.Constantes.RepPriorities Priority { get; set; }

        public NoReturns TraitementOperation(TemplateObjet.ProgressTraitment Source, RepEnvironment RepEnvironment, System.Data.Common.DbConnection SqlConnection)
        {
            Instructions.Executer(new ContexteMetier(SqlConnection, null));
            return new NoReturns();
        }
    }

    public abstract class Instruction
    {
        public abstract void Executer(ContexteMetier Contexte);
        /// <summary>Les champs dont l'exécution a créé la valeur (MagicField).</summary>
        public virtual IEnumerable<Field> Magics => Enumerable.Empty<Field>();
    }

    public class Instructions : Instruction
    {
        private readonly List<Instruction> _Liste = new List<Instruction>();
        public int Count => _Liste.Count;
        public void Add(Instruction Instruction) => _Liste.Add(Instruction);
        public void Clear() => _Liste.Clear();
        public override IEnumerable<Field> Magics => _Liste.SelectMany(i => i.Magics);
        public override void Executer(ContexteMetier Contexte)
        {
            foreach (Instruction instruction in _Liste)
                instruction.Executer(Contexte);
        }
    }

    /// <summary>Insertion ou mise à jour des colonnes Fields d'une table.</summary>
    public abstract class InstructionIU : Instruction
    {
        protected InstructionIU(string Table, IEnumerable<Field> Fields)
        {
            this.Table = Table;
            this.Fields.AddRange(Fields);
        }
        public string Table { get; }
        public Fields Fields { get; } = new Fields();
        public override IEnumerable<Field> Magics => Fields.OfType<MagicField>();

        /// <summary>UPDATE ... WHERE Condition ; sans ligne mise à jour et avec Inserer, INSERT.</summary>
        protected void UpdateOuInsert(ContexteMetier Contexte, string Condition, object[] ValeursCondition, bool Inserer)
        {
            string set = string.Join(", ", Fields.Select(f => f.Nom + " = " + StringSQL.Litteral(f.Valeur)));
            string where = string.Format(Condition, ValeursCondition.Select(StringSQL.Litteral).ToArray());
            if (Contexte.Execute($"UPDATE {Table} SET {set} WHERE {where}") == 0 && Inserer)
                Contexte.Execute($"INSERT INTO {Table} ({string.Join(", ", Fields.Select(f => f.Nom))}) VALUES ({string.Join(", ", Fields.Select(f => StringSQL.Litteral(f.Valeur)))})");
        }
    }

    /// <summary>Met à jour la ligne de clé primaire no_&lt;table&gt; = Cle, ou l'insère.</summary>
    public class InsUpdateMagic : InstructionIU
    {
        private readonly long _Cle;
        public InsUpdateMagic(string Table, Field[] Fields, long Cle) : base(Table, Fields) { _Cle = Cle; }
        public override void Executer(ContexteMetier Contexte)
        {
            if (Fields.ReturnObject("no_" + Table) == null)
                Fields.Add(new Field("no_" + Table, _Cle));
            UpdateOuInsert(Contexte, "no_" + Table + " = {0}", new object[] { _Cle }, true);
        }
    }

    /// <summary>Met à jour la ligne dont les colonnes Cles ont les valeurs données, ou l'insère.</summary>
    public class InstInsertToUpdateMagic : InstructionIU
    {
        private readonly string[] _Cles;
        public InstInsertToUpdateMagic(string Table, string[] Cles, Field[] Fields) : base(Table, Fields) { _Cles = Cles; }
        public override void Executer(ContexteMetier Contexte)
        {
            string condition = string.Join(" AND ", _Cles.Select((c, i) => c + " = {" + i + "}"));
            UpdateOuInsert(Contexte, condition, _Cles.Select(c => Fields.ReturnObject(c).Valeur).ToArray(), true);
        }
    }

    /// <summary>Met à jour les lignes qui répondent à la condition SQL donnée.</summary>
    public class InsUpdateConditionMagic : InstructionIU
    {
        private readonly string _Condition;
        public InsUpdateConditionMagic(string Table, Field[] Fields, string Condition) : base(Table, Fields) { _Condition = Condition; }
        public override void Executer(ContexteMetier Contexte) => UpdateOuInsert(Contexte, _Condition.Replace("{", "{{").Replace("}", "}}"), new object[0], false);
    }
}
