/*
 * Lists each distinct type-catalogue line once, keyed by the line itself and shown with its parsed
 * code, diameters and size. It preselects the line whose code equals the current item. OK is
 * enabled only while a line is selected and the settings allow editing, and it stores the full
 * text of the selected line, not its code, in SelectedDiameters.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CalvoMex.Data;

namespace CalvoMex.WPF
{
    /// <summary>
    /// Edit diameter (EditDiameter.ExecuteOld): the user picks one of the sizes (type catalogue lines) of the item group.
    /// </summary>
    public partial class FormWPFEditDiameter : Window
    {
        private readonly EditDiameterSettings editDiameterSettings;
        private readonly EditDiameterViewModelClass viewModel = new EditDiameterViewModelClass();

        /// <param name="typeCSV">lines such as "CODE_x GROUP_y ND1_22 ND2_15 Angle_90 Size_22 x 15"; the chosen line goes to settings.SelectedDiameters</param>
        public FormWPFEditDiameter(EditDiameterSettings settings, List<string> typeCSV)
        {
            InitializeComponent();
            GlobalClass.MyGlobals.SetWindowParent(this);
            Icon = GlobalClass.MyGlobals.SetWindowIconLANDELIA();
            ImageLandelia.Source = GlobalClass.MyGlobals.LoadFromEmbeddedresources(GlobalClass.MyGlobals.MyAssembly, "logo_signature.png");
            editDiameterSettings = settings;

            Title = GUIStrings.GetGUIString("form_editdiameter_title");
            labelDiameter.Content = GUIStrings.GetGUIString("form_editdiameter_diameter");
            buttonOK.Content = GUIStrings.GetGUIString("form_okbutton");
            buttonCancel.Content = GUIStrings.GetGUIString("form_cancelbutton");

            // A null list is treated as empty, and a line that repeats is kept only once.
            foreach (string line in typeCSV ?? new List<string>())
            {
                if (!viewModel.ItemGroupDict.ContainsKey(line))
                {
                    viewModel.ItemGroupDict.Add(line, ParseLine(line));
                }
            }
            listBoxDiameter.ItemsSource = viewModel.ItemGroupDict.ToList();

            // preselect the line of the current item
            int index = viewModel.ItemGroupDict.Values.ToList().FindIndex(i => i.ItemCode == editDiameterSettings.selectedItemGroupItem);
            // With no matching code the index is -1, which leaves the list unselected and OK
            // disabled.
            listBoxDiameter.SelectedIndex = index;
            if (index >= 0)
            {
                listBoxDiameter.ScrollIntoView(listBoxDiameter.SelectedItem);
            }
            buttonOK.IsEnabled = listBoxDiameter.SelectedItem != null && editDiameterSettings.editable;
        }

        /// <summary>
        /// E.g. "CODE_A1 GROUP_G ND1_22 ND2_15 Angle_90 Size_22 x 15" gives ItemSize "22 x 15",
        /// ItemCode "A1" and ItemNDia "22 x 15 90°"; the GROUP_ token is ignored.
        /// </summary>
        private static EditDiameterViewModelItem ParseLine(string line)
        {
            var item = new EditDiameterViewModelItem { ItemCode = "", ItemNDia = "", ItemSize = "" };
            string rest = line;
            // Everything after "Size_" is the size, spaces included, so the size has to come last;
            // only the part before it is split into tokens.
            int sizePos = line.IndexOf("Size_");
            if (sizePos >= 0)
            {
                item.ItemSize = line.Substring(sizePos + "Size_".Length).Trim();
                rest = line.Substring(0, sizePos);
            }
            var diameters = new List<string>();
            string angle = "";
            foreach (string token in rest.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                // For a token without '_' IndexOf gives -1, so value is the whole token.
                string value = token.Substring(token.IndexOf('_') + 1);
                if (token.StartsWith("CODE_"))
                {
                    item.ItemCode = value;
                }
                else if (token.StartsWith("ND") && value != "")
                {
                    // Empty ND values such as "ND2_" are skipped, so a line with one diameter
                    // shows just that one; the order follows the tokens.
                    diameters.Add(value);
                }
                else if (token.StartsWith("Angle_") && value != "")
                {
                    // Only the last Angle_ token counts.
                    angle = " " + value + "°";
                }
            }
            item.ItemNDia = string.Join(" x ", diameters) + angle;
            return item;
        }

        private void listBoxDiameter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            buttonOK.IsEnabled = listBoxDiameter.SelectedItem != null && editDiameterSettings.editable;
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            // The key is the raw line, e.g. the whole "CODE_A1 ... Size_22 x 15", not the parsed
            // fields.
            editDiameterSettings.SelectedDiameters = ((KeyValuePair<string, EditDiameterViewModelItem>)listBoxDiameter.SelectedItem).Key;
            DialogResult = true;
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
