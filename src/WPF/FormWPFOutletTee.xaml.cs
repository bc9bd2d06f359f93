/*
 * Dialog that edits an OutletTeeSettings object. The constructor fills and preselects the controls
 * from the settings, and ButtonOK_Click writes the chosen values back into that object before
 * closing with DialogResult true. Cancel closes with false and writes nothing. The outlet-mode
 * flag picks one of two layouts: outlet mode offers only the fitting type, mechanical tee group
 * and a 90 or 45 degree vertical direction, while the other layout adds pipe diameter, length,
 * coupling and five directions. The Initializing flag keeps the validation handlers idle until
 * construction ends, after which buttonOKEnableTest decides whether the length box and OK are
 * enabled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

using CalvoMex.Data;
using CalvoMex.GlobalClass;

namespace CalvoMex.WPF
{
    /// <summary>
    /// Interaction logic for FormWPFOutletTee.xaml
    /// </summary>
    public partial class FormWPFOutletTee : Window
    {
        /// <summary>
        /// Settings object the constructor reads to preselect controls and ButtonOK_Click writes
        /// the chosen values into.
        /// </summary>
        OutletTeeSettings FormOutletTeeSettings;
        /// <summary>
        /// Maps each diameter's display text to its numeric value; the combo box shows the keys,
        /// and OK maps the selected text back to the value.
        /// </summary>
        Dictionary<string, double> FormdiameterList = null;
        /// <summary>
        /// Maps each offered direction to its localized text; rebuilt for the current layout in the
        /// constructor and searched by text in ButtonOK_Click, where the first entry whose text
        /// matches wins.
        /// </summary>
        Dictionary<OutletDirection, String> Formdirection = null;
        bool FormCouplingAllowed;
        /// <summary>
        /// True from the start of the constructor until all controls are filled. While it is set,
        /// buttonOKEnableTest and textBoxFixed_TextChanged do nothing, so values set in code during
        /// setup neither check the fixed-length option nor change button states.
        /// </summary>
        bool Initializing;
        /// <summary>
        /// Chooses the outlet layout (type, group and vertical direction only) instead of the full
        /// pipe layout.
        /// </summary>
        bool OutletMode;

        /// <summary>
        /// Looks up the item group stored under the key "ig:" + code + ":main". When it exists, the
        /// output is the code, a space and the group's label, so code X with label Y gives "X Y",
        /// and the method returns true. When it is missing, the output stays empty and false tells
        /// the caller to skip that code.
        /// </summary>
        private bool GUIGetMechTeeDesc(string itemgroupname, out string itemgroupDesc)
        {
            AlgoliaClassItemGroup algoliaclassItemGroup = AlgoliaDataConnect.AlgoliaDb.GetAlgoliaItemGroup("ig:" + itemgroupname + ":main");
            itemgroupDesc = "";
            if (algoliaclassItemGroup != null)
            {
                                    itemgroupDesc = itemgroupname + " " + algoliaclassItemGroup .label;
                    return true;
                
              
            }
            return false;
        }

        public FormWPFOutletTee(Dictionary<string, double> diameterList, bool couplingAllowed, OutletTeeSettings settings,bool outletMode)
        {            
            // Set before InitializeComponent so handlers raised while the XAML and the code below
            // assign control values already see the flag on.
            Initializing = true;
            FormOutletTeeSettings = settings;
            FormdiameterList = diameterList;
            FormCouplingAllowed = couplingAllowed;
            OutletMode = outletMode;

            InitializeComponent();

            MyGlobals.SetWindowParent(this);
            this.Icon = MyGlobals.SetWindowIconLANDELIA();
            ImageLandelia.Source = MyGlobals.LoadFromEmbeddedresources(MyGlobals.MyAssembly, "logo_signature.png");

            if (OutletMode)
            {
                this.Title = GUIStrings.GetGUIString("outlet_tee_title");
            }
            else
            {
                this.Title = GUIStrings.GetGUIString("form_armoverunder_title");
            }
            
            buttonOK.Content = GUIStrings.GetGUIString("form_okbutton");
            buttonCancel.Content = GUIStrings.GetGUIString("form_cancelbutton");

            //button and group text for other UI elements
            labeltype.Content =  GUIStrings.GetGUIString("outlet_type");
            radioButtonTee.Content = GUIStrings.GetGUIString("outlet_tee_tee");
            radioButtonMechTee.Content = GUIStrings.GetGUIString("outlet_tee_mechanicaltee");
            radioButtonThreadOutlet.Content = GUIStrings.GetGUIString("outlet_tee_threaded");
            radioButtonWeldOlet.Content = GUIStrings.GetGUIString("outlet_tee_welded");
            radioButtonWeldPipe.Content = GUIStrings.GetGUIString("pipe_tee_welded");

            //current setting updates
            radioButtonTee.IsChecked = (FormOutletTeeSettings.OutletType == OutletTeeMode.Tee);
            radioButtonMechTee.IsChecked = (FormOutletTeeSettings.OutletType == OutletTeeMode.MechTee);
            radioButtonThreadOutlet.IsChecked = (FormOutletTeeSettings.OutletType == OutletTeeMode.ThreadedOlet);
            radioButtonWeldOlet.IsChecked = (FormOutletTeeSettings.OutletType == OutletTeeMode.WeldedOlet);
            radioButtonWeldPipe.IsChecked = (FormOutletTeeSettings.OutletType == OutletTeeMode.WeldPipe);


            //build the mechtee codes
            List <string> mechteecodes =  RALRETIAClassAssortment. AssortmentMechTeeCodes() ;
            // A null list leaves the group combo empty, which disables the mechanical tee option
            // below; codes with no matching item group are left out of the list.
            if (mechteecodes != null )
            {
                string itemgroupdescrip;
                foreach (string code in mechteecodes )
                {
                    if (GUIGetMechTeeDesc(code,out itemgroupdescrip))
                    {
                        comboBoxMechTee.Items.Add(itemgroupdescrip);
                    }
                }    
            }

            labelDiameter.Content = GUIStrings.GetGUIString("form_armoverunder_pipediameter");
            labelLength.Content = GUIStrings.GetGUIString("form_split_pipe_length");
            labelDirection.Content = GUIStrings.GetGUIString("outlet_tee_direction");
            labelOptions.Content = GUIStrings.GetGUIString("form_options");
            checkBoxAddCoupling.Content = GUIStrings.GetGUIString("form_addcouping");
            radioButtonLength.Content = GUIStrings.GetGUIString("outlet_tee_pointonscreen");
            radioButtonFixed.Content = GUIStrings.GetGUIString("outlet_tee_fixedlength");                     
            
            // With no groups listed, both the group combo and the mechanical tee option are
            // disabled, so that type cannot be picked.
            comboBoxMechTee.IsEnabled = (comboBoxMechTee.Items.Count > 0);
            radioButtonMechTee.IsEnabled = (comboBoxMechTee.Items.Count > 0);
            int counter = 0;
            if (comboBoxMechTee.Items.Count  > 0 )
            {
                // Preselects the first item whose text begins with the stored GroupCode, since
                // every item starts with its code; if none matches, index 0 stays selected.
                comboBoxMechTee.SelectedIndex = 0;
                foreach (var item in comboBoxMechTee.Items)
                {
                    if (item.ToString().StartsWith(FormOutletTeeSettings.GroupCode))
                    {
                        comboBoxMechTee.SelectedIndex = counter;
                        break;
                    }
                    counter += 1;
                }

            }
            // Shared by the diameter and direction searches below, which tell from it whether the
            // stored value was found among the listed entries.
            bool found = false;

            if (OutletMode)
            {
                //custom setup for outlet run
                //direction selections
                checkBoxAddCoupling.Visibility = Visibility.Hidden;
                labelDiameter.Visibility = Visibility.Hidden;
                comboBoxDiameter.Visibility = Visibility.Hidden;

                labelLength.Visibility = Visibility.Hidden;
                stackpanelPipelength.Visibility = Visibility.Hidden;


                labelOptions.Visibility = Visibility.Hidden;
   
                // Outlet mode offers only the two vertical directions; a stored direction outside
                // this pair falls back to the first entry.
                Formdirection = new Dictionary<OutletDirection, String>();
                Formdirection.Add(OutletDirection.Vert90, GUIStrings.GetGUIString("outlet_tee_direction_arm90"));
                Formdirection.Add(OutletDirection.Vert45, GUIStrings.GetGUIString("outlet_tee_direction_arm45"));
                found = false;
                counter = 0;

                foreach (KeyValuePair < OutletDirection, String > keyValuePair in Formdirection)
                {
                    comboBoxDirection.Items.Add(keyValuePair.Value);
                    if (keyValuePair.Key == settings.Direction)
                    {
                        comboBoxDirection.SelectedIndex = counter;
                        found = true;
                    }

                    counter += 1;
                }
                if (!found)
                {
                    comboBoxDirection.SelectedIndex = 0;
                }

            }
            else
            {
                checkBoxAddCoupling.Visibility = Visibility.Visible;
                labelDiameter.Visibility = Visibility.Visible;
                comboBoxDiameter.Visibility = Visibility.Visible;

                labelLength.Visibility = Visibility.Visible;
                stackpanelPipelength.Visibility = Visibility.Visible;

                labelOptions.Visibility = Visibility.Visible;
                //add in diameters
                counter = 0;
                // Diameters appear in the dictionary's order and are matched to the stored
                // SelectedDiameter by exact double equality.
                foreach (KeyValuePair < string,double> keyValuePair in FormdiameterList)
                {
                    comboBoxDiameter.Items.Add(keyValuePair.Key);
                    if (keyValuePair.Value  == settings.SelectedDiameter)
                    {
                        comboBoxDiameter.SelectedIndex = counter;
                        found = true;
                    }
                    counter += 1;
                }

                if (!found)
                {
                        // When no diameter matches, the last one is selected; with an empty list
                        // counter is 0, so the index becomes -1 and the combo box has no
                        // selection.
                        comboBoxDiameter.SelectedIndex = counter-1;

                }

                //direction selections
               
                Formdirection = new Dictionary<OutletDirection, String>();
                
                
                // Five directions for the pipe layout; a stored direction not among them selects
                // the last entry, Down45.
                Formdirection.Add(OutletDirection.Hori, GUIStrings.GetGUIString("outlet_tee_direction_horizontal"));
                Formdirection.Add(OutletDirection.Up90, GUIStrings.GetGUIString("outlet_tee_direction_arm90over"));
                Formdirection.Add(OutletDirection.Down90, GUIStrings.GetGUIString("outlet_tee_direction_arm90under"));
                Formdirection.Add(OutletDirection.Up45, GUIStrings.GetGUIString("outlet_tee_direction_arm45over"));
                Formdirection.Add(OutletDirection.Down45, GUIStrings.GetGUIString("outlet_tee_direction_arm45under"));

                found = false;
                counter = 0;

                foreach (KeyValuePair < OutletDirection, String > keyValuePair in Formdirection)
                {
                    comboBoxDirection.Items.Add(keyValuePair.Value); 
                    if (keyValuePair.Key ==  settings.Direction)
                    {
                        comboBoxDirection.SelectedIndex = counter;
                        found = true;
                    }
                    
                    counter += 1;
                }
                if (!found)
                {
                    comboBoxDirection.SelectedIndex = counter-1;

                }
                // The two length options mirror FixedLength, so exactly one starts checked; the
                // text box gets the stored text as is, and buttonOKEnableTest validates it later.
                radioButtonLength.IsChecked = (!FormOutletTeeSettings.FixedLength);
                radioButtonFixed.IsChecked = (FormOutletTeeSettings.FixedLength);
                textBoxFixed.Text = FormOutletTeeSettings.EnteredLength;
                // The unit label follows the global metric flag; the entered length stays text and
                // is not converted here.
                if (MyGlobals.rvt_Metric)
                {
                    labelunits1.Content = "meter";
                }
                else
                {
                    labelunits1.Content = "feet";

                }
                // The box can only start checked when coupling is allowed and is locked when it is
                // not, so a stored AddCoupling of true is dropped from the display if coupling is
                // not allowed.
                checkBoxAddCoupling.IsChecked = (settings.AddCouplingAllowed && settings.AddCoupling);
                checkBoxAddCoupling.IsEnabled = settings.AddCouplingAllowed;
            }
            



            UpdateChecked();
            // Clearing the flag before the call lets buttonOKEnableTest run, so the text box and
            // OK start in the state that fits the preselected length option and text.
            Initializing = false;
            buttonOKEnableTest();
            
        }

       private void UpdateChecked()
        {
           

        }

       

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            // The first checked type wins; if none is checked, OutletType keeps its previous
            // value.
            if (radioButtonTee.IsChecked.Value)
            {
                FormOutletTeeSettings.OutletType =  OutletTeeMode.Tee;
            }
            else if (radioButtonMechTee .IsChecked.Value ) 
            {
                FormOutletTeeSettings.OutletType = OutletTeeMode.MechTee;
            }
            else if (radioButtonThreadOutlet.IsChecked.Value)
            {
                FormOutletTeeSettings.OutletType = OutletTeeMode.ThreadedOlet;
            }
            else if (radioButtonWeldOlet.IsChecked.Value)
            {
                FormOutletTeeSettings.OutletType = OutletTeeMode.WeldedOlet;
            }
             else if (radioButtonWeldPipe.IsChecked.Value)
            {
                FormOutletTeeSettings.OutletType = OutletTeeMode.WeldPipe ;
            }
            

            // Item text is the group code, a space and the label, so the part before the first
            // space is the code. It is kept only when the mechanical tee type is chosen; otherwise
            // GroupCode is cleared.
            string[] mechtee = comboBoxMechTee.Text.Split(' ');
            if (mechtee.Count() > 0 && radioButtonMechTee.IsChecked.Value)
            {
                FormOutletTeeSettings.GroupCode = mechtee[0];
            }
            else
            {
                FormOutletTeeSettings.GroupCode = "";
            }


            //get the outlet mode settings
            foreach (KeyValuePair<OutletDirection, String> dirEnumPair in Formdirection)
            {
                // Maps the shown direction text back to its enum value; if no entry matches,
                // Direction keeps its previous value.
                if (dirEnumPair.Value.Equals(comboBoxDirection.Text))
                {
                    FormOutletTeeSettings.Direction = dirEnumPair.Key;
                    break;
                }
            }
            // Diameter, length and coupling are written only in the pipe layout, where those
            // controls are visible; outlet mode leaves them as they were.
            if (!OutletMode)
            {
                foreach (KeyValuePair <string,double > keyValuePair in FormdiameterList)
                {
                    if (keyValuePair.Key.Equals(comboBoxDiameter.Text))
                    {
                        FormOutletTeeSettings.SelectedDiameter = keyValuePair.Value;
                        break;
                    }
                }
                FormOutletTeeSettings.FixedLength = radioButtonFixed.IsChecked.Value;
                // The length is saved as typed; buttonOKEnableTest has kept OK disabled unless a
                // fixed length parses to a positive number.
                FormOutletTeeSettings.EnteredLength = textBoxFixed.Text;
                FormOutletTeeSettings.AddCoupling = checkBoxAddCoupling.IsChecked.Value;
            }
            // Closes the window and reports acceptance to the ShowDialog caller.
            DialogResult = true;
        }


        /// <summary>
        /// Does nothing during construction. With the fixed-length option chosen, it enables the
        /// text box and enables OK only when the text parses in invariant culture to a number above
        /// zero. For example, "2.5" gives 2.5 and enables OK, while "0", "-1" or "abc" give 0 or
        /// less and disable it. With the point-on-screen option, it disables the text box and
        /// always enables OK.
        /// </summary>
        public void buttonOKEnableTest()
        {
            if (!Initializing)
            {
                if (radioButtonFixed.IsChecked.Value)
                {
                    textBoxFixed.IsEnabled  = true;
                    double dValue = 0;
                    try
                    {
                        if (!double.TryParse(textBoxFixed.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out dValue))
                        {
                            dValue = 0;
                        }
                    }
                    catch (Exception)
                    {
                        dValue = 0;
                    }

                    
                    buttonOK.IsEnabled = (dValue > 0);
                }
                else
                {
                    textBoxFixed.IsEnabled = false;
                    buttonOK.IsEnabled = true ;
                }
            }
  
        }
          
        /// <summary>
        /// After setup, typing a length switches to the fixed-length option, then revalidates so OK
        /// follows the new text.
        /// </summary>
        private void textBoxFixed_TextChanged(object sender, RoutedEventArgs e)
        {
            if (!Initializing)
            {
                radioButtonFixed.IsChecked = true;
       
            }
            buttonOKEnableTest();

        }

        /// <summary>
        /// Closes the dialog with false and writes nothing into the settings.
        /// </summary>
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void radioButtonMechTee_Checked(object sender, RoutedEventArgs e)
        {
            UpdateChecked();
        }

        /// <summary>
        /// Focusing the group list selects the mechanical tee type, so picking a group also picks
        /// that type.
        /// </summary>
        private void comboBoxMechTee_GotFocus(object sender, RoutedEventArgs e)
        {
            radioButtonMechTee.IsChecked = true;
        }

        /// <summary>
        /// Revalidates when a length option is checked, enabling or disabling the text box and OK
        /// to match.
        /// </summary>
        private void radioButtonLenght_Checked(object sender, RoutedEventArgs e)
        {
            buttonOKEnableTest();
        }
    }
}
