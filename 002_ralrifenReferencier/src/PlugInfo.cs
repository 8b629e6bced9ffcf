/*
 * Registers this plugin with the host. It adds an import-options category holding three parameters
 * stored in the database, and returns the plugin name and the single licence option it requires.
 * It also exposes three scheduled tasks: imports, EDI export and photo import by folder. Each task
 * pairs a translated label, a task type and an argument type named by string, and files all three
 * under the "Import - Export" group with the same two rights.
 */
using IOLicence;
using LoadResources;
using PlugIns;
using TemplateObjet.ParamsControl;

namespace mellaNia
{
    public class PlugInfos : Plugin
    {
        public override void SetParamsList(ParamsSet Params)
        {
            // The base parameters are registered first. The category is then added before the
            // three parameters that name "OptionImportation" as their category.
            base.SetParamsList(Params);
            Params.AddCategory(new ParamCategory("OptionsGenerales", "OptionImportation", LoadPack.Translate("Options Importation"), ""));
            // Each parameter has an empty default, is stored in the database, and reuses its
            // translated label as its description.
            Params.AddParam(new Param("OptionImportation", "ParamsGTSousFamille", 5020, LoadPack.Translate("Grille de tailles pour l'importation des sous-familles"),
                 ParamType.Stg, "", ParamLocation.InDataBase, LoadPack.Translate("Grille de tailles pour l'importation des sous-familles")));
            Params.AddParam(new Param("OptionImportation", "ParamsEtipSousFamille", 5030, LoadPack.Translate("Etiquettes pour l'importation des sous-familles"),
                ParamType.Etp, "", ParamLocation.InDataBase, LoadPack.Translate("Etiquettes pour l'importation des sous-familles")));
            Params.AddParam(new Param("OptionImportation", "ParamsSaisonSousFamille", 5040, LoadPack.Translate("Saison pour l'importation des sous-familles"),
                ParamType.Sai, "", ParamLocation.InDataBase, LoadPack.Translate("Saison pour l'importation des sous-familles")));
        }

        protected override string GetName()
        {
			return "ralrifen-Referencier";
		}

		protected override IOLicenceOptions[] GetLicenceNeed()
		{
			return new IOLicenceOptions[]
			{
			IOLicenceOptions.mellaNia
			};
		}

		/// <summary>
		/// Each argument class is given as an assembly-qualified type name string ("Type,
		/// Assembly") instead of a typeof, unlike the task type itself. All three entries demand
		/// the same pair of rights.
		/// </summary>
		protected override PluginEntry[] GetEntries()
        {
            return new PluginEntry[]
            {
            new PluginCronTache(LoadPack.Translate("Importations"), typeof(TacheCron.TacheCronImportation), "Referencier.Utilitaires.ArgsImportations, Referencier", LoadPack.Translate("Import - Export"),
                new IOLicence.CSTRights[]
		        {
                    IOLicence.CSTRights.tache_importation_catalogues_plugin_mellania,
			        IOLicence.CSTRights.tache_importation_sous_famille_showroom_plugin_mellania ,
		        }),
            new PluginCronTache(LoadPack.Translate("Exportation EDI"), typeof(TacheCron.TacheCronExportEDI), "Referencier.Utilitaires.ArgsExportationEDI, Referencier", LoadPack.Translate("Import - Export"),
                new IOLicence.CSTRights[]
		        {
                    IOLicence.CSTRights.tache_importation_catalogues_plugin_mellania,
			        IOLicence.CSTRights.tache_importation_sous_famille_showroom_plugin_mellania ,
		        }),
             new PluginCronTache(LoadPack.Translate("Importation de photos"), typeof(TacheCron.TacheCronPhotoParDossier), "Referencier.Utilitaires.ArgsPhotoParDossier, Referencier", LoadPack.Translate("Import - Export"),
                new IOLicence.CSTRights[]
		        {
                    IOLicence.CSTRights.tache_importation_catalogues_plugin_mellania,
			        IOLicence.CSTRights.tache_importation_sous_famille_showroom_plugin_mellania ,
		        })
            };
        }
    }

}
