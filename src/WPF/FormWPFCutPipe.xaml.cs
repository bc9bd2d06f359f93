/*
 * A WPF dialog that edits a CutPipeSettings object in place. The constructor copies the stored
 * settings into the controls, fills the standard-length list for the current unit system and
 * selects the stored entry. Every radio, text and focus handler funnels into buttonOKEnableTest,
 * which enables or disables the length controls and the OK button. Only ButtonOK_Click writes
 * values back into the settings object, so Cancel leaves it untouched. The Initializing flag keeps
 * buttonOKEnableTest inert until all controls have been filled.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CalvoMex.Data;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using Newtonsoft.Json;

namespace CalvoMex.WPF
{
    /// <summary>
    /// Interaction logic for FormWPFCutPipe.xaml
    /// </summary>
    public partial class FormWPFCutPipe : Window
    {
        /// <summary>
        /// Reference to the caller's settings object, not a copy, so values written on OK are
        /// visible to whoever created the dialog.
        /// </summary>
        private CutPipeSettings cutPipeSettings = null;
        /// <summary>
        /// While true, buttonOKEnableTest does nothing, so handlers fired as controls are filled
        /// cannot act on a half-loaded form.
        /// </summary>
        private bool Initializing = true;

        public FormWPFCutPipe(CutPipeSettings settings)
        {
            Initializing = true;
            InitializeComponent();

            GlobalClass.MyGlobals.SetWindowParent(this);
            this.Icon = GlobalClass.MyGlobals.SetWindowIconLANDELIA();
            this.ImageLandelia.Source = GlobalClass.MyGlobals.LoadFromEmbeddedresources(GlobalClass.MyGlobals.MyAssembly, "logo_signature.png");

            cutPipeSettings = settings;

            this.Title = GUIStrings.GetGUIString("form_cutpipe_title");
            this.buttonOK.Content = GUIStrings.GetGUIString("form_okbutton");
            this.buttonCancel.Content = GUIStrings.GetGUIString("form_cancelbutton");
            this.radioButtonCustom.Content = GUIStrings.GetGUIString("form_cutpipe_custom");
            this.radioButtonStandard.Content = GUIStrings.GetGUIString("form_cutpipe_standard");

            this.labelSplitmode.Content = GUIStrings.GetGUIString("form_split_pipe_mode");
            this.labelLength.Content = GUIStrings.GetGUIString("form_split_pipe_length");
            this.radioButtonSplit.Content = GUIStrings.GetGUIString("form_split_mode_split");
            this.radioButtonForce.Content = GUIStrings.GetGUIString("form_split_mode_force");
            this.radioButtonForceMinimal.Content = GUIStrings.GetGUIString("form_split_mode_forcemin");
            this.radioButtonPoint.Content = GUIStrings.GetGUIString("form_split_mode_point");

            // Both radio buttons come from one flag, so exactly one of Standard and Custom starts
            // checked.
            this.radioButtonStandard.IsChecked = !cutPipeSettings.CustomSelected;
            this.radioButtonCustom.IsChecked = cutPipeSettings.CustomSelected;
            this.textBoxCustom.Text = cutPipeSettings.EnteredLength;

            // Standard lengths are offered as strings in meters for metric projects and in feet
            // otherwise; the unit labels follow the same choice.
            if (GlobalClass.MyGlobals.rvt_Metric) // metric values
            {
                this.labelunits1.Content = "meter";
                this.labelunits2.Content = "meter";
                this.comboBoxStandard.Items.Add("3");
                this.comboBoxStandard.Items.Add("4");
                this.comboBoxStandard.Items.Add("5");
                this.comboBoxStandard.Items.Add("6");
            }
            else // imperial values
            {
                this.labelunits1.Content = "feet";
                this.labelunits2.Content = "feet";
                this.comboBoxStandard.Items.Add("10");
                this.comboBoxStandard.Items.Add("20");
                this.comboBoxStandard.Items.Add("21");
            }

            // Index 0 is the fallback; the loop selects the entry whose text equals the stored
            // value for the active unit system, e.g. a stored metric "5" selects index 2, while
            // "7" matches nothing and index 0 stays.
            int idindex = 0;
            this.comboBoxStandard.SelectedIndex = 0;
            foreach (object item in this.comboBoxStandard.Items)
            {
                if (GlobalClass.MyGlobals.rvt_Metric && item.Equals(cutPipeSettings.StandardSelectedMetric))
                {
                    this.comboBoxStandard.SelectedIndex = idindex;
                    break;
                }
                else if (!GlobalClass.MyGlobals.rvt_Metric && item.Equals(cutPipeSettings.StandardSelectedImperial))
                {
                    this.comboBoxStandard.SelectedIndex = idindex;
                    break;
                }
                idindex++;
            }

            // Each radio button is checked only when CutMode equals its mode.
            this.radioButtonSplit.IsChecked = (cutPipeSettings.CutMode == CutPipeMode.CutInPieces);
            this.radioButtonForce.IsChecked = (cutPipeSettings.CutMode == CutPipeMode.ForceLength);
            this.radioButtonForceMinimal.IsChecked = (cutPipeSettings.CutMode == CutPipeMode.ForceMinLength);         
            this.radioButtonPoint.IsChecked = (cutPipeSettings.CutMode == CutPipeMode.CutAtPoint);

            // The flag is cleared before one explicit check so that the initial enabled state
            // reflects the loaded settings.
            Initializing = false;
            this.buttonOKEnableTest();
        }

        public void buttonOKEnableTest()
        {
            if (!Initializing)
            {
                // Force-minimal and cut-at-point modes take no length, so the length controls are
                // disabled and OK is always allowed in those modes.
                if (!this.radioButtonForceMinimal.IsChecked.Value && !this.radioButtonPoint.IsChecked.Value)
                {
                    this.labelLength.IsEnabled = true;
                    this.stackpanelPipelength.IsEnabled = true;
                    this.stackpanelCustom.IsEnabled = true;

                    if (this.radioButtonCustom.IsChecked.Value)
                    {
                        double number = 0;
                        // Invariant culture fixes the decimal point, so "2.5" gives 2.5 and
                        // enables OK; text that fails to parse, such as "" or "abc", leaves number
                        // at 0, and "-1" parses negative, so OK stays disabled in both cases.
                        double.TryParse(this.textBoxCustom.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out number);
                        this.buttonOK.IsEnabled = (number > 0);
                    }
                    else
                    {
                        this.buttonOK.IsEnabled = true;
                    }
                }
                else
                {
                    this.labelLength.IsEnabled = false;
                    this.stackpanelPipelength.IsEnabled = false;
                    this.stackpanelCustom.IsEnabled = false;
                    this.buttonOK.IsEnabled = true;
                }
            }
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            // Both the custom text and the standard choice are saved whatever the mode, so the
            // next dialog restores both.
            this.cutPipeSettings.EnteredLength = this.textBoxCustom.Text;
            this.cutPipeSettings.CustomSelected = this.radioButtonCustom.IsChecked.Value;
            // Only the active unit system's standard choice is overwritten; the other system's
            // stored value is kept.
            if (GlobalClass.MyGlobals.rvt_Metric) // metric values
            {
                this.cutPipeSettings.StandardSelectedMetric = this.comboBoxStandard.Text;
            }
            else // imperial values
            {
                this.cutPipeSettings.StandardSelectedImperial = this.comboBoxStandard.Text;
            }

            // ReturnSelected holds the single length string from whichever source is selected: the
            // typed custom text or the combo box text.
            if (cutPipeSettings.CustomSelected)
            {
                this.cutPipeSettings.ReturnSelected = this.cutPipeSettings.EnteredLength;
            }
            else
            {
                this.cutPipeSettings.ReturnSelected = this.comboBoxStandard.Text;
            }


            // CutAtPoint is taken whenever none of the other three mode buttons is checked.
            if (this.radioButtonSplit.IsChecked.Value)
            {
                this.cutPipeSettings.CutMode = CutPipeMode.CutInPieces;
            }
            else if (this.radioButtonForce.IsChecked.Value)
            {
                this.cutPipeSettings.CutMode = CutPipeMode.ForceLength;
            }
            else if (this.radioButtonForceMinimal.IsChecked.Value)
            {
                this.cutPipeSettings.CutMode = CutPipeMode.ForceMinLength;
            }
            else
            {
                this.cutPipeSettings.CutMode = CutPipeMode.CutAtPoint;
            }
            // Setting DialogResult closes a window shown with ShowDialog and makes that call
            // return true.
            this.DialogResult = true;
        }

        /// <summary>
        /// Re-evaluates control and OK state after a length-source radio button is checked.
        /// </summary>
        private void radioButtonLenght_Checked(object sender, RoutedEventArgs e)
        {
            this.buttonOKEnableTest();
        }

        /// <summary>
        /// A mode change can enable or disable the length controls, so the state is rechecked.
        /// </summary>
        private void radioButtonSplit_Checked(object sender, RoutedEventArgs e)
        {
            this.buttonOKEnableTest();
        }


        /// <summary>
        /// Each edit re-runs the positive-number test that gates OK when custom length is selected.
        /// </summary>
        private void textBoxCustom_TextChanged_1(object sender, TextChangedEventArgs e)
        {
            this.buttonOKEnableTest();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes the dialog without touching cutPipeSettings, because values are written back
            // only in ButtonOK_Click.
            this.DialogResult = false;
        }

        /// <summary>
        /// Focusing the combo box switches the length source to Standard, so the chosen entry is
        /// what OK will save as ReturnSelected.
        /// </summary>
        private void comboBoxStandard_GotFocus(object sender, RoutedEventArgs e)
        {
            this.radioButtonStandard.IsChecked = true;
            this.buttonOKEnableTest();
        }

        /// <summary>
        /// Focusing the text box switches the length source to Custom, which also applies the
        /// positive-number test to OK.
        /// </summary>
        private void textBoxCustom_GotFocus(object sender, RoutedEventArgs e)
        {
            this.radioButtonCustom.IsChecked = true;
            this.buttonOKEnableTest();
        }
    }
}
