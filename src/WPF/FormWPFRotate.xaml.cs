/*
 * Shows a small dialog where the user types a pipe rotation angle as text, held in the
 * RotatePipeSettings passed to the constructor. Each edit copies the text into both Angle and
 * ReturnAngle. The OK button is enabled only when that text parses as a nonzero number, and OK and
 * Cancel just set DialogResult.
 */
using CalvoMex.Data;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace CalvoMex.WPF
{
    /// <summary>
    /// Interaktionslogik für FormWPFRotate.xaml
    /// </summary>
    public partial class FormWPFRotate : Window
    {

        private RotatePipeSettings rotatePipeSettings;
        /// <summary>
        /// Suppresses the write-back and the OK check while the constructor fills the controls,
        /// because setting TextboxAngle.Text below raises TextChanged.
        /// </summary>
        private bool Initializing = true;

        public FormWPFRotate(RotatePipeSettings settings)
        {
            Initializing = true;
            InitializeComponent();
            GlobalClass.MyGlobals.SetWindowParent(this);
            this.Icon = GlobalClass.MyGlobals.SetWindowIconLANDELIA();
            ImageLandelia.Source = GlobalClass.MyGlobals.LoadFromEmbeddedresources(GlobalClass.MyGlobals.MyAssembly,
                    "logo_signature.png");
            rotatePipeSettings = settings;

            //load GUI-Texts
            this.Title = GUIStrings.GetGUIString("form_rotatepipe_title");
            buttonOK.Content = GUIStrings.GetGUIString("form_okbutton");
            buttonCancel.Content = GUIStrings.GetGUIString("form_cancelbutton");
            labelAngle.Content = GUIStrings.GetGUIString("form_rotatepipe_angle");
            labelUnits.Content = GUIStrings.GetGUIString("form_rotatepipe_units");

            //load Settings
            TextboxAngle.Text = rotatePipeSettings.Angle;
            TextboxAngle.Focus();
            TextboxAngle.SelectAll();

            // Cleared only after the settings are loaded, and the check is then run once by hand
            // because the TextChanged raised during loading was ignored.
            Initializing = false;

            buttonOKEnableTest();
        }

        public void buttonOKEnableTest()
        {
            if (!Initializing)
            {
                double value = 0;
                try
                {
                    // Uses the invariant culture, so '.' is the decimal point, and with
                    // NumberStyles.Any a ',' is read as a group separator, so '1,5' gives 15. Text
                    // that does not parse counts as 0 and disables OK, just as an angle of exactly
                    // 0 does.
                    if (!Double.TryParse(TextboxAngle.Text, NumberStyles.Any , CultureInfo.InvariantCulture , out value))
                    {
                        value = 0;
                    }
                }
                catch (Exception)
                {
                    value = 0;
                }
                buttonOK.IsEnabled = (value != 0);
            }
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            rotatePipeSettings.ReturnAngle = TextboxAngle.Text;
            rotatePipeSettings.Angle = TextboxAngle.Text;
            this.DialogResult = true;
        }


        private void textBoxCustom_TextChanged_1(object sender, TextChangedEventArgs e)
        {
            if (!Initializing)
            {
                rotatePipeSettings.ReturnAngle = TextboxAngle.Text;
                rotatePipeSettings.Angle = TextboxAngle.Text;
            }
            buttonOKEnableTest();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
