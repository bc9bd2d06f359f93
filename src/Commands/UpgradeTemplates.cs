/*
 * Re-saves the family template files under a fixed templates folder for the target Revit version.
 * Each .rfa is opened with the running application, saved and closed, and then the numbered backup
 * copies left by the saves are deleted. Execute runs only the plain re-save, which acts for any
 * target version except "2019". A second routine handles "2019" and also adds and fills identity
 * parameters in each family before saving, each step in its own transaction. Any exception stops
 * the run, is written to the console and reaches the caller.
 */
using System;
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CalvoMex.BLogic;
using CalvoMex.Data;
using CalvoMex.GlobalClass;

namespace CalvoMex
{
    [Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class UpgradeTemplates : IExternalCommand
    {
        /// <summary>
        /// Exceptions from AddIdentityParameters are not passed on. The transaction is rolled back,
        /// the status check below then skips the commit, and the caller goes on to the set step
        /// with the family unchanged.
        /// </summary>
        private void addparametersToFamilyAndCSV(RevitImport exporter, Document famDoc)
        {
            using (Transaction transaction = new Transaction(famDoc))
            {
                transaction.Start("addparam");
                try
                {
                    exporter.AddIdentityParameters(famDoc);
                }
                catch (System.Exception)
                {
                    transaction.RollBack();
                }
                // After a rollback the status is no longer Started, so Commit runs only when the
                // add step finished.
                if (transaction.GetStatus() == TransactionStatus.Started)
                    transaction.Commit();
            }
        }
        /// <summary>
        /// Unlike the add step, a failure here is rolled back and rethrown, so it stops the whole
        /// upgrade loop.
        /// </summary>
        private void setparametersToFamilyAndCSV(RevitImport exporter, Document rvtFamilyDoc)
        {
            using (Transaction transaction = new Transaction(rvtFamilyDoc))
            {
                transaction.Start("setparam");
                try
                {
                    exporter.SetIdentityParameters(rvtFamilyDoc);
                }
                catch (Exception)
                {
                    transaction.RollBack();
                    throw;
                }
                if (transaction.GetStatus() == TransactionStatus.Started)
                    transaction.Commit();
            }
        }
        public void UpgradeTemplateFilesWithCSVParameters()
        {
            // This runs only when the target version string is exactly "2019"; otherwise the
            // method returns without doing anything.
            if (MyGlobals.TargetRevitVersion.Equals("2019"))
            {
                var exporter = new RevitImport(AlgoliaDataConnect.AlgoliaDb);

                // Read files recursively, upgrade and save them, then delete backup copies
                var completeResourcepath = Path.Combine(@"C:\MyData\source\LANDELIA_Toolbar\CalvoMex_Shared\Resources\Templates\", MyGlobals.TargetRevitVersion);
                try
                {
                    foreach (string itemPath in Directory.EnumerateFiles(completeResourcepath, "*.rfa", SearchOption.AllDirectories))
                    {
                        // This is the path relative to the version folder. The root has no
                        // trailing separator, so the +1 drops it. For example, root ...\2019 and
                        // file ...\2019\Pipes\A.rfa give Pipes\A.rfa.
                        string shortSourceItemPath = itemPath.Substring((completeResourcepath).Length + 1);
                        var famDoc = MyGlobals.rvt_Application.OpenDocumentFile(itemPath);
                        // Parameters are added before they are set, each in its own transaction on
                        // the same family document.
                        addparametersToFamilyAndCSV(exporter, famDoc);
                        setparametersToFamilyAndCSV(exporter, famDoc);

                        // Save writes back to the opened path, and Revit keeps the previous copy
                        // as a numbered backup, which the second loop removes.
                        famDoc.Save();
                        famDoc.Close();
                    }
                    // The pattern matches names such as A.0001.rfa, with one character after 000.
                    // Deleting runs only after every family has been saved.
                    foreach (string itemPath in Directory.EnumerateFiles(completeResourcepath, "*.000?.rfa", SearchOption.AllDirectories))
                    {
                        File.Delete(itemPath);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    throw;
                }
            }
        }


        public void UpgradeTemplateFiles()
        {
            // "2019" is skipped here because UpgradeTemplateFilesWithCSVParameters handles that
            // version.
            if (!MyGlobals.TargetRevitVersion.Equals("2019"))
            {
                // Read files recursively, save them, then delete backup copies
                var completeResourcepath = Path.Combine(@"C:\MyData\source\LANDELIA_Toolbar\CalvoMex_Shared\Resources\Templates\", MyGlobals.TargetRevitVersion);
                try
                {
                    foreach (string itemPath in Directory.EnumerateFiles(completeResourcepath, "*.rfa", SearchOption.AllDirectories))
                    {
                        var famDoc = MyGlobals.rvt_Application.OpenDocumentFile(itemPath);
                        // Opening and saving in the running Revit writes each family back in that
                        // version's file format.
                        famDoc.Save();
                        famDoc.Close();
                    }
                    foreach (string itemPath in Directory.EnumerateFiles(completeResourcepath, "*.000?.rfa", SearchOption.AllDirectories))
                    {
                        File.Delete(itemPath);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    throw;
                }
            }
        }

        public virtual Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            GlobalClass.MyGlobals.CommandDatatoGlobals(commandData);

            try
            {
                UpgradeTemplateFiles();
            }
            catch (Exception e)
            {
                // The exception text goes back to Revit through message, which Revit shows for a
                // Failed result.
                message = e.Message;
                return Autodesk.Revit.UI.Result.Failed;
            }

            return Autodesk.Revit.UI.Result.Succeeded;
        }

        public Autodesk.Revit.UI.Result OnShutdown(UIControlledApplication application)
        {
            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }
}
