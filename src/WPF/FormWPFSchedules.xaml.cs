/*
 * Runs a dialog that collects the options for creating a schedule: product group, which elements
 * to include (all, the current selection or one assembly name), the schedule name and a
 * LANDELIA-only flag. The constructor maps the string values of the SchedulesSettings onto radio
 * buttons, check boxes and the assembly combo box while Initializing is true, so the change
 * handlers it triggers do nothing. After that, edits to the name, element mode or assembly call
 * buttonOKEnableTest. It asks RevitSchedules.FindSchedule whether a matching schedule already
 * exists and enables OK only if none is found. OK writes the control states back as strings, and
 * Cancel only sets DialogResult.
 */
using CalvoMex.BLogic;
using CalvoMex.Data;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace CalvoMex.WPF
{
    /// <summary>
    /// Interaktionslogik für FormWPFSchedules.xaml
    /// </summary>
    public partial class FormWPFSchedules : Window
    {
        private SchedulesSettings scheduleSettings;
        /// <summary>
        /// True while the constructor loads the controls, so events raised by that loading neither
        /// run the schedule lookup nor tick the assembly radio button.
        /// </summary>
        private bool Initializing;

        public FormWPFSchedules(SchedulesSettings settings, List<String> assemblyNames)
        {
            Initializing = true;
            scheduleSettings = settings;
            InitializeComponent();
            GlobalClass.MyGlobals.SetWindowParent(this);
            this.Icon = GlobalClass.MyGlobals.SetWindowIconLANDELIA();
            ImageLandelia.Source = GlobalClass.MyGlobals.LoadFromEmbeddedresources(GlobalClass.MyGlobals.MyAssembly,
                    "logo_signature.png");

            //load GUI-Texts
            this.Title = GUIStrings.GetGUIString("form_schedules_title");
            buttonOK.Content = GUIStrings.GetGUIString("form_okbutton");
            buttonCancel.Content = GUIStrings.GetGUIString("form_cancelbutton");
            radioButtonPipe.Content = GUIStrings.GetGUIString("form_schedules_pipes");
            radioButtonFitting.Content = GUIStrings.GetGUIString("connections");
            radioButtonValve.Content = GUIStrings.GetGUIString("valves");
            radioButtonBendablePipe.Content = GUIStrings.GetGUIString("form_schedules_bendable_pipe");
            // Each ProductGroup value checks its own radio button, and a value matching none of
            // the four leaves all of them unchecked.
            radioButtonPipe.IsChecked = scheduleSettings.ProductGroup.Equals("pipe");
            radioButtonFitting.IsChecked = scheduleSettings.ProductGroup.Equals("fitting");
            radioButtonValve.IsChecked = scheduleSettings.ProductGroup.Equals("valve");
            radioButtonBendablePipe.IsChecked = scheduleSettings.ProductGroup.Equals("bendable_pipe");
            labelschedulename.Content = GUIStrings.GetGUIString("form_schedules_name");
            labelscheduletype.Content = GUIStrings.GetGUIString("form_schedules_type");
            labelfilters.Content = GUIStrings.GetGUIString("form_schedules_filters");
            checkBoxSystemType.Content = GUIStrings.GetGUIString("form_schedules_system_type");
            checkBoxLANDELIAOnly.Content = GUIStrings.GetGUIString("landelia_only");
            labelScheduleExists.Content = GUIStrings.GetGUIString("form_schedules_warning");

            //load Settings
            checkBoxLANDELIAOnly.IsChecked = scheduleSettings.LANDELIA_only;
            textBoxName.Text = scheduleSettings.ScheduleName;
            checkBoxSystemType.IsChecked = scheduleSettings.Filter_SystemType;
            radioButtonAllElements.Content = "all elements";
            radioButtonSelection.Content = GUIStrings.GetGUIString("form_schedules_selected");
            radioButtonAssemblyTypName.Content = "assembly name";
            if (scheduleSettings.ElementMode.Equals("all"))
            {
                radioButtonAllElements.IsChecked = true;
            }
            else if (scheduleSettings.ElementMode.Equals("selection"))
            {
                radioButtonSelection.IsChecked = true;
            }
            else if (scheduleSettings.ElementMode.Equals("assembly"))
            {
                // Assembly mode is restored only when there are assembly names to pick from.
                // Otherwise it falls back to all elements, since the assembly radio button is
                // disabled below.
                if (assemblyNames.Count > 0)
                {
                    radioButtonAssemblyTypName.IsChecked = true;
                }
                else
                {
                    radioButtonAllElements.IsChecked = true;
                }
            }
            // The assembly radio button and combo box can be used only when assembly names were
            // passed in.
            radioButtonAssemblyTypName.IsEnabled = assemblyNames.Count > 0;
            //Combobox-Actiontype
            comboBoxAssemblyType.IsEnabled = assemblyNames.Count > 0;
            comboBoxAssemblyType.Items.Clear();
            foreach (String name in assemblyNames)
            {
                comboBoxAssemblyType.Items.Add(name);
            }
            // Finds the stored assembly name by walking the items in order and counting positions:
            // for names A, B, C and a stored B the index ends at 1. If the name is not found, the
            // first item stays selected.
            Int32 currentindex = 0;
            comboBoxAssemblyType.SelectedIndex = 0;
            if ((bool)radioButtonAssemblyTypName.IsChecked && scheduleSettings.AssemblyName != "")
            {
                foreach (object item in comboBoxAssemblyType.Items)
                {
                    if (item.Equals(scheduleSettings.AssemblyName))
                    {
                        comboBoxAssemblyType.SelectedIndex = currentindex;
                        break;
                    }
                    currentindex = currentindex + 1;
                }
            }
            //Combobox-Systemtype
            checkBoxSystemType.Visibility = Visibility.Hidden;
            comboBoxSystemType.Visibility = Visibility.Hidden;

            Initializing = false;

            buttonOKEnableTest();
        }

        public void buttonOKEnableTest()
        {
            if (!Initializing)
            {
                String assemblyName = "";
                // Only in assembly mode does the lookup include the selected assembly name;
                // otherwise an empty name is passed.
                if ((bool)radioButtonAssemblyTypName.IsChecked)
                {
                    assemblyName = comboBoxAssemblyType.SelectedValue.ToString();
                }
                
                // An empty name and a name already found in the current Revit document both
                // disable OK, each with its own warning text. The lookup runs again on every
                // keystroke and selection change.
                if (textBoxName.Text.Equals(""))
                {
                    labelScheduleExists.Content = GUIStrings.GetGUIString("form_schedules_warning_name");
                    buttonOK.IsEnabled = false;
                }
                else if (RevitSchedules.FindSchedule(GlobalClass.MyGlobals.rvt_UIDocument,
                    textBoxName.Text, assemblyName) == null)
                {
                    labelScheduleExists.Content = "";
                    buttonOK.IsEnabled = true;
                }
                else
                {
                    labelScheduleExists.Content = GUIStrings.GetGUIString("form_schedules_warning");
                    buttonOK.IsEnabled = false;
                }
            }
        }


        private void radioButtonType_Checked(object sender, RoutedEventArgs e)
        {
        }

        private void textBoxCustom_TextChanged(object sender, TextChangedEventArgs e)
        {
            buttonOKEnableTest();
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            scheduleSettings.ScheduleName = textBoxName.Text;
            scheduleSettings.LANDELIA_only = (bool)checkBoxLANDELIAOnly.IsChecked;
            scheduleSettings.Filter_SystemType = false;
            scheduleSettings.SystemName = "";
            // If none of the three element-mode radio buttons is checked, ElementMode and
            // AssemblyName keep their previous values.
            if ((bool)radioButtonAllElements.IsChecked)
            {
                scheduleSettings.ElementMode = "all";
                scheduleSettings.AssemblyName = "";
            }
            else if ((bool)radioButtonSelection.IsChecked)
            {
                scheduleSettings.ElementMode = "selection";
                scheduleSettings.AssemblyName = "";
            }
            else if ((bool)radioButtonAssemblyTypName.IsChecked)
            {
                scheduleSettings.ElementMode = "assembly";
                scheduleSettings.AssemblyName = comboBoxAssemblyType.SelectedValue.ToString();
            }
            // Bendable pipe is the fallback, so a dialog opened with an unknown product group and
            // confirmed without a choice stores bendable_pipe.
            if ((bool)radioButtonPipe.IsChecked)
            {
                scheduleSettings.ProductGroup = "pipe";
            }
            else if ((bool)radioButtonFitting.IsChecked)
            {
                scheduleSettings.ProductGroup = "fitting";
            }
            else if ((bool)radioButtonValve.IsChecked)
            {
                scheduleSettings.ProductGroup = "valve";
            }
            else 
            {
                scheduleSettings.ProductGroup = "bendable_pipe";
            }
                this.DialogResult = true;
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void comboBoxAssemblyType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Picking an assembly from the list switches the mode to assembly, except during
            // loading, when the constructor sets SelectedIndex.
            if (!Initializing)
            {
                radioButtonAssemblyTypName.IsChecked = true;
            }
            buttonOKEnableTest();
        }



        private void comboBoxSystemType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!Initializing)
            {
                checkBoxSystemType.IsChecked = true;
            }
        }

        private void radioButtonAllElements_Checked(object sender, RoutedEventArgs e)
        {
            buttonOKEnableTest();
        }

        private void radioButtonSelection_Checked(object sender, RoutedEventArgs e)
        {
            buttonOKEnableTest();
        }

        /// <summary>
        /// Focusing the assembly list already selects assembly mode, before any item is chosen.
        /// </summary>
        private void comboBoxAssemblyType_GotFocus(object sender, RoutedEventArgs e)
        {
            radioButtonAssemblyTypName.IsChecked = true;
        }

        /// <summary>
        /// Focusing the hidden system-type list ticks the system-type check box, though OK always
        /// stores Filter_SystemType as false.
        /// </summary>
        private void comboBoxSystemType_GotFocus(object sender, RoutedEventArgs e)
        {
            checkBoxSystemType.IsChecked = true;
        }
    }
}
