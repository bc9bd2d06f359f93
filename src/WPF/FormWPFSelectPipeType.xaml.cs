/*
 * A dialog for changing the pipe type: the user picks a target pipe type, how diameters are mapped
 * (nominal, inner, or one diameter chosen by hand) and, when offered, the DN60-to-66 option. The
 * constructor restores the earlier choices from the PipeTypesSettings it is given. Choosing a pipe
 * type refills the diameter list from the size table. UpdateControls runs after every change to
 * keep the diameter list and the OK button enabled or disabled to match. The settings object is
 * written only in ButtonOK_Click, so cancelling leaves the caller's settings as they were.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CalvoMex.Data;

namespace CalvoMex.WPF
{
    /// <summary>
    /// Change pipe type: target pipe type, how the diameters are mapped, and the diameter when it is chosen by hand.
    /// </summary>
    public partial class FormWPFSelectPipeType : Window
    {
        /// <summary>
        /// Shared with the caller. It is read when the dialog opens and changed only when OK is
        /// pressed.
        /// </summary>
        private readonly PipeTypesSettings pipeTypesSettings;
        /// <summary>
        /// Keyed by pipe type name, the same key as the pipe type combo items. It is used to refill
        /// the diameter combo each time the pipe type changes.
        /// </summary>
        private readonly Dictionary<string, Dictionary<double, string>> pipeTypeSizes;

        /// <param name="pipeTypes">pipe type name → text shown</param>
        /// <param name="sizes">pipe type name → (nominal diameter in feet → text shown)</param>
        public FormWPFSelectPipeType(Dictionary<string, string> pipeTypes, Dictionary<string, Dictionary<double, string>> sizes, PipeTypesSettings settings)
        {
            InitializeComponent();
            GlobalClass.MyGlobals.SetWindowParent(this);
            Icon = GlobalClass.MyGlobals.SetWindowIconLANDELIA();
            ImageLandelia.Source = GlobalClass.MyGlobals.LoadFromEmbeddedresources(GlobalClass.MyGlobals.MyAssembly, "logo_signature.png");
            pipeTypesSettings = settings;
            // This is set before the pipe type combo is filled below, because
            // comboBoxPipeType_SelectionChanged reads pipeTypeSizes when the selection changes.
            pipeTypeSizes = sizes;

            Title = GUIStrings.GetGUIString("select_pipetype_title");
            buttonOK.Content = GUIStrings.GetGUIString("form_okbutton");
            buttonCancel.Content = GUIStrings.GetGUIString("form_cancelbutton");
            labelPipeType.Content = GUIStrings.GetGUIString("formp_pipetype");
            labelMapping.Content = GUIStrings.GetGUIString("select_pipetype_mapping");
            radioButtonNominal.Content = GUIStrings.GetGUIString("select_pipetype_mapping_nominal");
            radioButtonInner.Content = GUIStrings.GetGUIString("select_pipetype_mapping_inner");
            radioButtonDiameter.Content = GUIStrings.GetGUIString("select_pipetype_mapping_diameter");
            checkBoxDN60to66.Content = GUIStrings.GetGUIString("select_pipetype_dn60to66");

            // load settings
            comboBoxPipeType.DisplayMemberPath = "Value";
            comboBoxDiameter.DisplayMemberPath = "Value";
            // The items are KeyValuePairs: DisplayMemberPath shows the Value text, and the Key
            // (the pipe type name) is what gets saved on OK.
            comboBoxPipeType.ItemsSource = pipeTypes.ToList();
            // FindIndex gives -1 when the saved pipe type is not among the offered types.
            int index = comboBoxPipeType.Items.Cast<KeyValuePair<string, string>>().ToList().FindIndex(p => p.Key == pipeTypesSettings.selectedPipeType);
            // A missing saved type falls back to the first item. For example, with 3 types and no
            // match, -1 becomes 0. An empty list keeps -1, so nothing is selected and OK stays
            // disabled.
            comboBoxPipeType.SelectedIndex = (index >= 0 || comboBoxPipeType.Items.Count == 0) ? index : 0;
            // At most one of the three radio buttons ends up checked. If MappingNominal matches
            // none of them, none is checked, and OK later saves Nominal through the final else
            // branch.
            radioButtonNominal.IsChecked = pipeTypesSettings.MappingNominal == MappingNominalMethod.Nominal;
            radioButtonInner.IsChecked = pipeTypesSettings.MappingNominal == MappingNominalMethod.Inner;
            radioButtonDiameter.IsChecked = pipeTypesSettings.MappingNominal == MappingNominalMethod.SelectDiameter;
            checkBoxDN60to66.IsChecked = pipeTypesSettings.MappingDN60to66;
            // When SelectionDN60 is false the box is hidden, and ButtonOK_Click stores false
            // whatever its checked state.
            checkBoxDN60to66.Visibility = pipeTypesSettings.SelectionDN60 ? Visibility.Visible : Visibility.Collapsed;
            // Sets the enabled states even if no selection change has run the handlers yet.
            UpdateControls();
        }

        private void comboBoxPipeType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // diameters of the chosen pipe type, smallest first
            double previous = pipeTypesSettings.SelectedDiameter;
            // The list is cleared first, so a missing selection or a type with no size entry
            // leaves the diameter combo empty. In SelectDiameter mode, OK then stays disabled.
            comboBoxDiameter.ItemsSource = null;
            if (comboBoxPipeType.SelectedItem is KeyValuePair<string, string> pipeType
                && pipeTypeSizes.TryGetValue(pipeType.Key, out Dictionary<double, string> sizeList))
            {
                // Dictionary order is not defined, so the list is sorted by diameter in feet,
                // smallest first.
                List<KeyValuePair<double, string>> sorted = sizeList.OrderBy(s => s.Key).ToList();
                comboBoxDiameter.ItemsSource = sorted;
                // This matches only when the saved diameter equals a key exactly (a double
                // comparison).
                int index = sorted.FindIndex(s => s.Key == previous);
                // For example, sizes {0.5, 0.25, 0.75} with a saved 0.6 sort to [0.25, 0.5, 0.75];
                // the index is -1, so 0.25 is selected. An empty size table leaves no selection.
                comboBoxDiameter.SelectedIndex = (index >= 0 || sorted.Count == 0) ? index : 0;
            }
            UpdateControls();
        }

        private void radioButtonMapping_Checked(object sender, RoutedEventArgs e)
        {
            UpdateControls();
        }

        private void comboBoxDiameter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateControls();
        }

        private void UpdateControls()
        {
            bool byDiameter = radioButtonDiameter.IsChecked == true;
            comboBoxDiameter.IsEnabled = byDiameter;
            // A pipe type is always required. A diameter is required only when the mapping is by
            // hand-picked diameter.
            buttonOK.IsEnabled = comboBoxPipeType.SelectedItem != null && (!byDiameter || comboBoxDiameter.SelectedItem != null);
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            // OK is enabled only while a pipe type is selected, which is what this cast relies on.
            pipeTypesSettings.selectedPipeType = ((KeyValuePair<string, string>)comboBoxPipeType.SelectedItem).Key;
            if (radioButtonDiameter.IsChecked == true)
            {
                pipeTypesSettings.MappingNominal = MappingNominalMethod.SelectDiameter;
            }
            else if (radioButtonInner.IsChecked == true)
            {
                pipeTypesSettings.MappingNominal = MappingNominalMethod.Inner;
            }
            else
            {
                pipeTypesSettings.MappingNominal = MappingNominalMethod.Nominal;
            }
            // The selected diameter is saved even when the mapping is not SelectDiameter, because
            // a disabled combo keeps its selection.
            if (comboBoxDiameter.SelectedItem is KeyValuePair<double, string> diameter)
            {
                pipeTypesSettings.SelectedDiameter = diameter.Key;
            }
            // The option is stored as true only when it was offered (SelectionDN60) and is
            // checked.
            pipeTypesSettings.MappingDN60to66 = pipeTypesSettings.SelectionDN60 && checkBoxDN60to66.IsChecked == true;
            // Setting DialogResult closes a window opened with ShowDialog, which returns this
            // value to the caller.
            DialogResult = true;
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
