// Stand-in for the host ERP's plug-in registration (PlugIns, TemplateObjet.ParamsControl parameter sets) and its
// licence (IOLicence): the called members, and what the host reads of a plug-in. The licence always refuses.
using System;
using System.Collections.Generic;
using TemplateObjet.ParamsControl;

namespace PlugIns
{
    public abstract class Plugin
    {
        /// <summary>Les paramètres du plug-in ; la base déclare la catégorie des options générales.</summary>
        public virtual void SetParamsList(ParamsSet Params)
        {
            Params.AddCategory(new ParamCategory("", "OptionsGenerales", "Options générales", ""));
        }
        protected abstract string GetName();
        protected virtual IOLicence.IOLicenceOptions[] GetLicenceNeed() => new IOLicence.IOLicenceOptions[0];
        protected abstract PluginEntry[] GetEntries();

        public string Name => GetName();
        public IOLicence.IOLicenceOptions[] LicenceNeed => GetLicenceNeed();
        public PluginEntry[] Entries => GetEntries();
    }

    public abstract class PluginEntry
    {
        protected PluginEntry(string Libelle) { this.Libelle = Libelle; }
        public string Libelle { get; }
    }

    /// <summary>Une tâche planifiée : son type, le type de ses arguments (nom qualifié), son groupe et les droits qu'elle demande.</summary>
    public class PluginCronTache : PluginEntry
    {
        public PluginCronTache(string Libelle, Type TypeTache, string TypeArguments, string Groupe, IOLicence.CSTRights[] Droits) : base(Libelle)
        {
            this.TypeTache = TypeTache;
            this.TypeArguments = TypeArguments;
            this.Groupe = Groupe;
            this.Droits = Droits;
        }
        public Type TypeTache { get; }
        public string TypeArguments { get; }
        public string Groupe { get; }
        public IOLicence.CSTRights[] Droits { get; }
    }
}

namespace TemplateObjet.ParamsControl
{
    public enum ParamType { Stg, Etp, Sai }
    public enum ParamLocation { InDataBase }

    public class ParamCategory
    {
        public ParamCategory(string Parent, string Id, string Libelle, string Description)
        {
            this.Parent = Parent;
            this.Id = Id;
            this.Libelle = Libelle;
            this.Description = Description;
        }
        public string Parent { get; }
        public string Id { get; }
        public string Libelle { get; }
        public string Description { get; }
    }

    public class Param
    {
        public Param(string Categorie, string Nom, int Ordre, string Libelle, ParamType Type, string Defaut, ParamLocation Location, string Description)
        {
            this.Categorie = Categorie;
            this.Nom = Nom;
            this.Ordre = Ordre;
            this.Libelle = Libelle;
            this.Type = Type;
            this.Defaut = Defaut;
            this.Location = Location;
            this.Description = Description;
        }
        public string Categorie { get; }
        public string Nom { get; }
        public int Ordre { get; }
        public string Libelle { get; }
        public ParamType Type { get; }
        public string Defaut { get; }
        public ParamLocation Location { get; }
        public string Description { get; }
    }

    public class ParamsSet
    {
        public List<ParamCategory> Categories { get; } = new List<ParamCategory>();
        public List<Param> Params { get; } = new List<Param>();
        public void AddCategory(ParamCategory Category) => Categories.Add(Category);
        public void AddParam(Param Param) => Params.Add(Param);
    }
}

namespace IOLicence
{
    public enum IOLicenceOptions { mellaNia }

    public enum CSTRights { tache_importation_catalogues_plugin_mellania, tache_importation_sous_famille_showroom_plugin_mellania }

    /// <summary>La licence du réplicateur : ce stand-in n'accorde aucune option spécifique.</summary>
    public class Licence
    {
        public Licence(string Name) { this.Name = Name; }
        public string Name { get; }
        public bool ContainsAllSpecifics(string[] Specifiques) => false;
    }
}
