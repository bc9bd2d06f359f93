/*
 * Dialog that edits the settings for a 3D isometric sheet: the sheet name, a selection filter flag
 * and an optional system-type filter. The constructor copies the settings into the controls and
 * fills the system-type list from the names passed in. Each name edit re-runs a check that
 * disables OK and shows a warning while the name is empty or already used by a 3D view. Only
 * ButtonOK_Click writes the control values back into the held settings. The caller reads
 * DialogResult to know whether to use them.
 */
using CalvoMex.BLogic;
using CalvoMex.Data;
using CalvoMex.GlobalClass;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace CalvoMex.WPF
{
    /// <summary>
    /// Interaction logic for FormWPFSheet3D.xaml
    /// </summary>
    public partial class FormWPFSheet3D : Window
    {
        /// <summary>
        /// Read to fill the controls and written only when OK is clicked, so Cancel leaves the
        /// values as they were passed in.
        /// </summary>
        private Sheet3DSettings isometricSettings;

        public FormWPFSheet3D(Sheet3DSettings settings, List<string> sNames)
        {
            isometricSettings = settings;

            InitializeComponent();
            MyGlobals.SetWindowParent(this);
            Icon = MyGlobals.SetWindowIconLANDELIA();
            ImageLandelia.Source = MyGlobals.LoadFromEmbeddedresources(MyGlobals.MyAssembly, "logo_signature.png");

            Title = GUIStrings.GetGUIString("form_schedules_title");
            buttonOK.Content = GUIStrings.GetGUIString("form_okbutton");
            buttonCancel.Content = GUIStrings.GetGUIString("form_cancelbutton");

            textBoxName.Text = isometricSettings.SheetName;
            checkBoxSelection.IsChecked = isometricSettings.Filter_Selection;
            checkBoxSystemType.IsChecked = isometricSettings.Filter_SystemType;

            comboBoxSystemType.Items.Clear();
            foreach (string s in sNames)
            {
                comboBoxSystemType.Items.Add(s);
            }
            // i tracks the position of each combo item so the saved SystemType can be reselected.
            // Example: names ["A","B","C"] with SystemType "B" selects index 1. If the saved name
            // is not in the list, the first entry stays selected.
            int i = 0;
            comboBoxSystemType.SelectedIndex = 0;
            if (checkBoxSystemType.IsChecked.Value && isometricSettings.SystemType != "")
            {
                foreach (var item in comboBoxSystemType.Items)
                {
                    if (item.Equals(isometricSettings.SystemType))
                    {
                        comboBoxSystemType.SelectedIndex = i;
                        break;
                    }
                    i++;
                }
            }
            // Evaluated once here so the OK state and warning label match the initial name before
            // any typing.
            buttonOKEnableTest();

        }

        public void buttonOKEnableTest()
        {
            // Returns without changes while the label field is still null, for example if
            // TextChanged fires during InitializeComponent before every named element is assigned.
            if (labelView3DExists == null)
            {
                return;
            }
            bool bTest = !textBoxName.Text.Equals("");
            // A name that findView3D resolves to an existing view blocks OK and shows the warning,
            // even when the name is non-empty.
            if (RevitIsometric.findView3D(MyGlobals.rvt_UIDocument, textBoxName.Text) != null)
            {
                bTest = false;
                labelView3DExists.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                labelView3DExists.Visibility = System.Windows.Visibility.Hidden;
            }
            buttonOK.IsEnabled = bTest;
        }

        private void textBoxCustom_TextChanged(object sender, TextChangedEventArgs e)
        {
            buttonOKEnableTest();
        }

        void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            isometricSettings.SheetName = textBoxName.Text;
            isometricSettings.Filter_Selection = checkBoxSelection.IsChecked.Value;
            isometricSettings.Filter_SystemType = checkBoxSystemType.IsChecked.Value;
            if (checkBoxSystemType.IsChecked.Value)
            {
                // Stores the combo box's displayed text rather than its index, which is the form
                // the constructor matches against when reopening.
                isometricSettings.SystemType = comboBoxSystemType.Text;
            }
            else
            {
                // An empty SystemType means no system-type filter. The constructor's != "" test
                // relies on this when restoring the selection.
                isometricSettings.SystemType = "";
            }

            DialogResult = true;
        }

        void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
