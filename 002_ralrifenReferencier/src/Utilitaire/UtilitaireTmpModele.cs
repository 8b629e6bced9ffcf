/*
 * Imports temporary models queued in the tmpmodele table. Traitement is gated by two counters
 * under one lock, so it only runs when controleTmp has moved past the last value that started a
 * run. It reads up to 5000 non-quarantined rows oldest first and skips rows dated less than 60
 * seconds ago. Each remaining row's JSON becomes a StructureModele passed to
 * IModeleNew.CreationModele, and then two replication jobs dequeue the row and store its error
 * text. Any logged warning or error triggers an HTML alert message to the profiles registered for
 * that alert type.
 */
using IOLicence;
using LoadResources;
using ralrifen_Systeme.IMail;
using ralrifen_Systeme.NomenclatureDefinitions.Static;
using ralrifen_Systeme.Nomenclatures;
using ralrifen_Systeme.Serializer;
using ralrifen_Systeme.Utilitaire.CronTache;
using RepCommon;
using RepCommon.Constantes;
using RepGestionBase;
using RepGestionBase.EntityFramework;
using RepGestionBase.Nomenclatures;
using RepGestionBase.Nomenclatures.Sp;
using RepGestionBase.Other;
using RepGestionBase.Replication;
using RepGestionBase.Utilitaire.IMessage;
using RepGestionSQL;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using TemplateObjet;
using TemplateObjet.API;
using TemplateObjet.Delegues;
using TemplateObjet.ParamsControl;
using TemplateObjet.SystemCaches;

namespace mellaNia.Utilitaire
{
    public class UtilitaireTmpModele
    {
        /// <summary>
        /// Public counter raised after every run that read at least one row. Because it is public,
        /// it can also be raised from outside to request a new run.
        /// </summary>
        public static long controleTmp = 1;
        /// <summary>
        /// Guards both controleTmp and controleTmpSav.
        /// </summary>
        public static object _TmpModeleLock = new object();
        /// <summary>
        /// Value of controleTmp that last started a run. Starting at 0 lets the first call
        /// (controleTmp = 1) proceed.
        /// </summary>
        private static long controleTmpSav = 0;
        public UtilitaireTmpModele()
        {
        }
        /// <summary>
        /// Returns true when the query returned at least one row, even if every row was too recent
        /// or failed. Returns false when the gate blocked the run or the table had nothing queued.
        /// </summary>
        public static bool Traitement(ContexteReplicateur ctx)
        {
            CronTacheRunOutArgs oargs = new CronTacheRunOutArgs();
            oargs.IsError = false;
            int cpt = 0;
            int cpterreur = 0;
            // Set from inside the reader delegate. It drives both the counter bump and the return
            // value.
            bool test = false;
            using (ctx.UseLog("Importation Showroom", true))
            {
                ctx.Logs.Debug("Début du traitement de l'importation des modèles temporaires..." + controleTmp + " > " + controleTmpSav);

                bool lancementOK = false;
                // Trace: controleTmp 1, saved 0, so the run starts and saved becomes 1. Rows are
                // read, so controleTmp becomes 2 and the next call runs too. After a read with no
                // rows, the counter stays equal to saved, and later calls do nothing until
                // controleTmp is raised again.
                lock (_TmpModeleLock)
                {
                    if (controleTmp > controleTmpSav)
                    {
                        ctx.Logs.Info("Début du traitement de l'importation des modèles temporaires..." + controleTmp + " > " + controleTmpSav);
                        lancementOK = true;
                        controleTmpSav = controleTmp;
                    }
                }
                if (lancementOK)
                {
                    // Rows are read on a separate connection, while ctx stays in use for logging
                    // and replication inside the delegate.
                    using (var ctxLoc = ctx.GetNewConnexion())
                    {
                        // Correspond à 1 minute d'avance pour les mises à jour immédiates
                        ctxLoc.SQLReader("SELECT no_tmpmodele, datemodele, modele  FROM tmpmodele WHERE datemodele is not null and tmpmodele.quarantaine = 0 ORDER BY datemodele limit 5000", delegate (SQLReaderResult data)
                        {
                            // Set before the age check, so rows that are too recent still count as
                            // read and keep the gate open.
                            test = true;
                            int no_tmpmodele = data.DataReader.GetInt32(0);
                            DateTime datemodele = data.DataReader.GetDateTime(1);

                            // Example: a row dated 10:00:00 read at 10:00:45 is 45 seconds old. It
                            // is skipped untouched and stays queued for a later run.
                            if (((DateTime.Now - datemodele).TotalSeconds > 60))
                            {
                                string p_modele = data.DataReader.GetString(2);
                                string p_Message = string.Empty;
                                cpt++;
                                // An empty model is counted in cpt but not in cpterreur. Its row
                                // is still dequeued below with an empty error, and its warning
                                // still flags the run at the end.
                                if (string.IsNullOrEmpty(p_modele))
                                {
                                    ctx.Logs.Warning("Impossible de lire les informations modèles : " + no_tmpmodele);

                                }
                                else
                                {

                                    var modeleToWork = TemplateObjet.SerializableJSON<mellaNia.Importateur.IModeleNew.StructureModele>.LoadFromJSON(p_modele);
                                    p_Message = Importateur.IModeleNew.CreationModele(ctx, modeleToWork, true);
                                    // A non-empty message from CreationModele marks this model as
                                    // failed.
                                    if (p_Message != "" && p_Message != null)
                                    {
                                        ctx.Logs.Warning($"{modeleToWork.Code_Modele}-{modeleToWork?.Niveau1?.LibellePolaris}-{modeleToWork?.Niveau2?.LibellePolaris}-{modeleToWork?.Niveau3?.LibellePolaris}-{modeleToWork?.Niveau4?.LibellePolaris}-{no_tmpmodele}");
                                        ctx.Logs.Warning(p_Message);
                                        oargs.IsError = true;
                                        cpterreur++;
                                    }
                                    else
                                        ctx.Logs.Info($"{modeleToWork.Code_Modele}-{modeleToWork?.Niveau1?.LibellePolaris}-{modeleToWork?.Niveau2?.LibellePolaris}-{modeleToWork?.Niveau3?.LibellePolaris}-{modeleToWork?.Niveau4?.LibellePolaris}-{no_tmpmodele}");
                                }
                                // Clears datemodele only if it is at most one second past the
                                // value read. Example: read 10:00:00, condition datemodele <=
                                // 10:00:01. If the row was re-queued at 10:05:00 during the run,
                                // it is left queued.
                                try
                                {
                                    ctx.SendToReplicateur(new RepGestionBase.Replication.InsUpdateConditionMagic("tmpmodele", new RepGestionBase.Replication.Field[]
                                    {
                                                new RepGestionBase.Replication.Field("datemodele","%nil%")
                                                ,new RepGestionBase.Replication.Field("auto_importation",false)
                                    }, "no_tmpmodele = " + no_tmpmodele + " and datemodele <= '" + StringSQL.FormatSQLDateTime(datemodele.AddSeconds(+1)) + "'"
                                    ), RepPriorities.MediumHigh, JobTypes.Deplacable);
                                    // Stores the message in erreur, or an empty string on success,
                                    // so an earlier error text is replaced.
                                    ctx.SendToReplicateur(
                                            new InsUpdateMagic("tmpmodele", new Field[]{
                                                new RepGestionBase.Replication.Field("erreur",p_Message)
                                            }, no_tmpmodele), RepCommon.Constantes.RepPriorities.MediumHigh, RepCommon.Constantes.JobTypes.ObligatoireEtUnique);
                                }
                                catch (Exception ex)
                                {
                                    // Only failures while sending the replication jobs land here.
                                    // The logged error then flags the run through HasErrors.
                                    ctx.Logs.Error("Erreur lors de la mise à jour du modèle temporaire : " + no_tmpmodele, ex);
                                }
                            }

                        });
                        if (test)
                        {
                            lock (_TmpModeleLock)
                            {
                                   // Bumped only after a read that returned rows, which reopens
                                   // the gate for the next call.
                                   controleTmp = controleTmp + 1;

                            }
                        }
                    }
                }
                // Any warning or error logged in this scope flags the run, even when cpterreur is
                // 0.
                oargs.IsError |= ctx.Logs.HasErrors | ctx.Logs.HasWarning;

                oargs.Message = string.Format("Traitement de l'importation des modèles temporaires terminé. {0} modèles traités dont {1} en erreur", cpt, cpterreur);
                // The alert message is built and sent only for a flagged run.
                if (oargs.IsError)
                {
                    StringBuilder p_Corps = new StringBuilder();
                    p_Corps.AppendLine($"<p class=\"salutations\">");
                    p_Corps.AppendLine(LoadPack.Translate("Bonjour,"));
                    p_Corps.AppendLine($"</p>");
                    p_Corps.AppendLine($"<p>");
                    p_Corps.AppendLine(LoadPack.Translate("Vous recevez ce message pour vous prévenir que conformément à votre demande, l'importation des modèles du showrrom"));
                    p_Corps.AppendLine($"</p>");
                    p_Corps.AppendLine(LoadPack.Translate("La tâche a renvoyé les erreurs visible dans le journal suivant :"));
                    p_Corps.AppendLine($"</p>");
                    p_Corps.AppendLine($"<code>");
                    // Line breaks are turned into <br/> because the body is HTML.
                    p_Corps.AppendLine(oargs.Message.Replace("\n", "<br/>"));
                    p_Corps.AppendLine($"</code>");
                    p_Corps.AppendLine($"<p>");
                    p_Corps.AppendLine(SUlogInfo.GetLien(ctx.Logs));
                    p_Corps.AppendLine($"</p>");
                    p_Corps.AppendLine();

                    UMessage p_Message = new UMessage();
                    List<string> p_ListStrings = new List<string>();
                    // Profile numbers registered for the ImportationSaisonnelle alert are resolved
                    // to profile names through the system cache, and those names become the
                    // recipients.
                    foreach (String dest in MetierMsg.GetProfilsForSystemAlert(ctx, TypeInfoSyst.ImportationSaisonnelle, new List<string>()))
                    {
						string nomprofil = ctx.UserParams.SystemCache.Profils.GetByNo(dest, true).Nom;
						p_ListStrings.Add(nomprofil);
                    }
                    p_Message.AddRecipients(p_ListStrings.ToArray());
                    p_Message.BigBody = p_Corps.ToString();
                    p_Message.Subject = LoadPack.StringFormat("Tâche «Importation Showroom» finie !");
                    p_Message.SmallBody = string.Format("Bjr, la tâche automatisée 'Importation Showroom' ne s'est pas exécutée correctement et a renvoyé des erreurs !");

                    // Attachments are copied onto the message only when the list is not null.
                    if (oargs.Attachments != null)
                    {
                        foreach (UMessageAttachment attach in oargs.Attachments)
                        {
                            p_Message.AddAttachment(attach);
                        }
                    }
                    p_Message.SendNow(ctx, "Tâches automatisées", true, true);
                }
            }
            return test;
        }
    }
}
