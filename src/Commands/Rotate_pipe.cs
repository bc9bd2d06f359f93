/*
 * Rotates a set of elements about an axis pipe, with a live preview while the angle dialog is
 * open. Execute collects the elements and the axis pipe, starts one transaction and shows the
 * rotate dialog. Each key release rolls back the previous preview, restarts the transaction and
 * applies the angle currently held in the rotate settings. OK commits the last preview and Cancel
 * rolls it back; in both cases the rotated elements are reselected. The selection, axis pipe,
 * transaction and first-key flag are kept in fields so the key handler can reach them.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using CalvoMex;

namespace CalvoMex
{
    /// <summary>
    /// Command to rotate a pipe relative to an axle pipe
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class Rotate_pipe : IExternalCommand, IDisposable
    {
        /// <summary>
        /// IDisposable stuff
        /// </summary>
        #region IDisposable

        Autodesk.Revit.DB.Transaction tx;
        IList<ElementId> ids;
        BLogic.RevitImport exporter;
        Pipe pipeElem;
        /// <summary>
        /// True only between starting the transaction and the first key release, so that release
        /// applies its rotation without first rolling back an empty transaction.
        /// </summary>
        bool frst = false;

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                tx?.Dispose();
                pipeElem?.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion IDisposable

        private void RotateForm_KeyUp(object sender, KeyEventArgs e)
        {
            if (!frst)
            {
                // Rolling back and restarting makes each preview start from the unrotated model,
                // so rotations do not add up: angle text changed from 4 to 45 ends with a 45
                // degree rotation, not 49.
                tx.RollBack();
                tx.Start("Rotate pipe");
            }
            frst = false;
            double angle = 0;
            try
            {
                // The angle text is parsed with invariant culture, so "30.5" yields 30.5;
                // unparsable text gives 0.
                if (!double.TryParse(GlobalClass.MyGlobals.MyRotatePipeSettings.ReturnAngle, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out angle))
                {
                    angle = 0;
                }
            }
            catch (Exception)
            {
                angle = 0;
            }
            // An angle of 0 leaves the model in its rolled-back state, so clearing the field
            // removes the preview.
            if (angle != 0)
            {
                exporter.RotatePipeLow(angle, ids, pipeElem, out string cancelString);
                GlobalClass.MyGlobals.rvt_UIDocument.RefreshActiveView();
            }
        }

        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            GlobalClass.MyGlobals.CommandDatatoGlobals(commandData);
            StatusText.SetStatusTextGUI("rotate_pipe_hint");

            exporter = new BLogic.RevitImport(Data.AlgoliaDataConnect.AlgoliaDb);
            if(exporter.CheckCurrentViewIsGraphical())
            {
                Document document = GlobalClass.MyGlobals.rvt_Document;
                UIDocument uidocument = GlobalClass.MyGlobals.rvt_UIDocument;
                ids = exporter.PreselectionorSelectMultipleElements(GUIStrings.GetGUIString("rotate_pipe_select_elements"));
                if (ids != null && ids.Count() > 0)
                {
                    exporter.SelectionClear();
                    pipeElem = exporter.PreselectionorSelectForEditSinglePipe(out XYZ p, GUIStrings.GetGUIString("rotate_pipe_select_axis"));
                    if (pipeElem != null && exporter.CheckCurrentViewIsGraphical())
                    {
                        frst = true;
                        exporter.SelectionClear();
                        using (tx = new Autodesk.Revit.DB.Transaction(document))
                        {
                            tx.Start("Rotate pipe");
                            WPF.FormWPFRotate dlg = new WPF.FormWPFRotate(GlobalClass.MyGlobals.MyRotatePipeSettings);
                            dlg.KeyUp += RotateForm_KeyUp;

                            bool? dialogResult = dlg.ShowDialog();
                            if (dialogResult.HasValue && dialogResult.Value)
                            {
                                GlobalClass.MyGlobals.rvt_UIDocument.Selection.SetElementIds(ids);
                                // On OK the selection is set before the commit, and on Cancel
                                // after the rollback, so the chosen elements stay selected either
                                // way.
                                tx.Commit();
                            }
                            else
                            {
                                tx.RollBack();
                                GlobalClass.MyGlobals.rvt_UIDocument.Selection.SetElementIds(ids);
                            }
                        }
                    }
                }
            }
            else
            {
                MessageBox.Show(GUIStrings.GetGUIString("activeview"), GUIStrings.GetGUIString("rotate_pipe"));
            }
            StatusText.ResetStatusText();
            // Dispose runs at the end of every Execute and releases the axis pipe element and the
            // transaction held in fields.
            Dispose();
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            Dispose();
            return Result.Succeeded;
        }
    }
}
