/*
 * Modal dialog that asks whether nominal diameters should be based on the outer diameter. When OK
 * is pressed, it writes the choice into the global user settings and closes with DialogResult
 * true.
 */
using System.Windows;
using System.Windows.Controls;

using CalvoMex.Data;
using CalvoMex.GlobalClass;

namespace CalvoMex.WPF
{
    /// <summary>
    /// Interaction logic for FormWPFNominalOuter.xaml
    /// </summary>
    public partial class FormWPFNominalOuter : Window
    {
        RALRETIAClassUserSettings mySettings;

        public FormWPFNominalOuter(RALRETIAClassUserSettings settings)
        {            
            InitializeComponent();
            MyGlobals.SetWindowParent(this);
            this.Icon = MyGlobals.SetWindowIconLANDELIA();
            ImageLandelia.Source = MyGlobals.LoadFromEmbeddedresources(MyGlobals.MyAssembly, "logo_signature.png");

            mySettings = settings;
            this.Title = GUIStrings.GetGUIString("forms_title");
            buttonOK.Content = GUIStrings.GetGUIString("form_okbutton");
            RadioButtonND.Content = GUIStrings.GetGUIString("forms_outerDN");
            RadioButtonOD.Content = GUIStrings.GetGUIString("forms_outerDoDN");
            labelNDOD.Content = GUIStrings.GetGUIString("forms_outer");

            // The first option starts checked, so pressing OK right away turns both outer-diameter
            // flags off.
            RadioButtonND.IsChecked = true;

        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            // The two flags always move together: the first option turns NominalUseOuter and
            // NominalUseOuterDN off, and any other choice turns both on.
            if (RadioButtonND.IsChecked.Value)
            {
                GlobalClass.MyGlobals.MyUserSettings.NominalUseOuter = false;
                GlobalClass.MyGlobals.MyUserSettings.NominalUseOuterDN = false;
            }
            else
            { 
                GlobalClass.MyGlobals.MyUserSettings.NominalUseOuter = true;
                GlobalClass.MyGlobals.MyUserSettings.NominalUseOuterDN = true;
            
            }

            // Setting DialogResult closes a window shown with ShowDialog and makes that call
            // return true.
            DialogResult = true;
        }

    }
    }
