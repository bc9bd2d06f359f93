/*
 * Runs a modal settings dialog that edits a working copy of a RALRETIAClassUserSettings object:
 * assortment, language, license email and key, compliance flags, nominal outer option and hidden
 * product series. The constructor copies the caller's object into formusersettings, fills the
 * controls under the Initializing flag, then attaches the text box handlers. The selection and
 * checkbox handlers keep the working copy and the NLRS/UOB/BERS rules in step, and
 * UpdateFamilyParameters shows only the compliance boxes that fit the current assortment.
 * ButtonOK_Click compares the working copy and the view model with the caller's object, and writes
 * back and closes only when the license check passes.
 */
using CalvoMex.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CalvoMex.WPF
{
    /// <summary>
    /// Interaction logic for FormWPFSettings.xaml
    /// </summary>
    public partial class FormWPFSettings : Window
    {
        /// <summary>
        /// Initializing stays true until the last line, so handlers raised while boxes are checked
        /// and combo boxes filled skip their cross-checks and compliance resets. The text box
        /// handlers are attached only after the stored email and key are loaded, so loading does
        /// not rewrite them.
        /// </summary>
        public FormWPFSettings(RALRETIAClassUserSettings usersettings)
        {
            Initializing = true;
            InitializeComponent();

            GlobalClass.MyGlobals.SetWindowParent(this);
            Icon = GlobalClass.MyGlobals.SetWindowIconLANDELIA();
            ImageLandelia.Source = GlobalClass.MyGlobals.LoadFromEmbeddedresources(GlobalClass.MyGlobals.MyAssembly, "logo_signature.png");


            // The view model is the binding source for the product series list; its
            // HideProductSeries, not formusersettings, holds the edited selection that
            // ButtonOK_Click compares and writes back.
            DataContext = SettingsViewModel;


            SettingsViewModel.Init(usersettings.HideProductSeries, usersettings.Assortment);

            // Copy
            formusersettings = new RALRETIAClassUserSettings();
            // Field-by-field working copy: edits go to formusersettings, and the caller's object
            // changes only in ButtonOK_Click. HideProductSeries is a reference type, so this
            // assignment shares the caller's list rather than duplicating it.
            formusersettings.Assortment = usersettings.Assortment;
            formusersettings.Language = usersettings.Language;
            formusersettings.License_Email = usersettings.License_Email;
            formusersettings.License_Key = usersettings.License_Key;
            formusersettings.UOBcompliant = usersettings.UOBcompliant;
            formusersettings.NLRScompliant = usersettings.NLRScompliant;
            formusersettings.BERScompliant = usersettings.BERScompliant;
            formusersettings.NBSCobiecompliant = usersettings.NBSCobiecompliant;
            formusersettings.NominalUseOuter = usersettings.NominalUseOuter;
            formusersettings.NominalUseOuterDN = usersettings.NominalUseOuterDN;
            formusersettings.HideProductSeries = usersettings.HideProductSeries;

            // UsersettingsReturn keeps the caller's object itself; UserSettingsChanged stays false
            // unless OK finds a difference.
            UsersettingsReturn = usersettings;
            UserSettingsChanged = false;

            // Form texts

            this.Title = GUIStrings.GetGUIString("forms_title");

            // general Items;
            buttonOK.Content = GUIStrings.GetGUIString("form_okbutton");
            buttonCancel.Content = GUIStrings.GetGUIString("form_cancelbutton");
            labelAssortment.Content = GUIStrings.GetGUIString("forms_assortment");
            labelLanguage.Content = GUIStrings.GetGUIString("forms_language");
            labeluserregistration.Content = GUIStrings.GetGUIString("forms_userregistration");
            labelVersion.Content = GUIStrings.GetGUIString("forms_version");

            labeluserregistration.Content = GUIStrings.GetGUIString("forms_userreg");
            labelemail.Content = GUIStrings.GetGUIString("forms_email");
            labelkey.Content = GUIStrings.GetGUIString("forms_key");

            labelVersion.Content = GUIStrings.GetGUIString("forms_version");

            labelParameters.Content = GUIStrings.GetGUIString("forms_family");
            labelVisibleProductSeries.Content = GUIStrings.GetGUIString("forms_brandseries");
            checkBoxNLRS.Content = GUIStrings.GetGUIString("forms_nlrs");
            checkBoxBERS.Content = GUIStrings.GetGUIString("forms_bers");
            checkBoxUOB.Content = GUIStrings.GetGUIString("forms_uob");
            checkBoxNBSCobie.Content = GUIStrings.GetGUIString("forms_nbscobie");

            labelVersionValue1.Text = "Lorbevia Revit Plugin";
            labelVersionValue2.Text = "v" + GlobalClass.MyGlobals.PluginVersion + " (" + GlobalClass.MyGlobals.PluginVersionDate + ")";
            labelVersionValue3.Text = "©2022-2024 Lorbevia";
            // Show info , settings

            if (formusersettings.License_Email != null)
            {
                textBox1.Text = formusersettings.License_Email;
            }
            if (formusersettings.License_Key != null)
            {
                textBox2.Text = formusersettings.License_Key;
            }
            bool _license;
            // A license that passes the check locks the email box here, and
            // Updatelabellicensestatus makes the key box read-only by the same check.
            _license = (GlobalClass.MyGlobals.MyLicense.CheckLicense(formusersettings.License_Email, formusersettings.License_Key));
            textBox1.IsEnabled = (!_license);
            Updatelabellicensestatus();

            // BERS is restored only while NLRS is off, and UOB only while NLRS is on, so the boxes
            // open in a state the handlers accept. Example: stored NLRS, BERS and UOB all true
            // opens with NLRS and UOB checked and BERS clear.
            checkBoxNLRS.IsChecked = formusersettings.NLRScompliant;
            checkBoxBERS.IsChecked = (checkBoxNLRS.IsChecked == false) ? formusersettings.BERScompliant : false;
            checkBoxUOB.IsChecked = (formusersettings.NLRScompliant) ? formusersettings.UOBcompliant : false;
            checkBoxNBSCobie.IsChecked = formusersettings.NBSCobiecompliant;

            labelNominalUse.Content = GUIStrings.GetGUIString("forms_outer");
            // Needs formusersettings.Assortment already copied, because the US assortment gets
            // only the first option.
            fillComboBoxNominalUseOuter();

            comboBoxHideProductSeries.SelectedIndex = -1;
           
            UpdateFamilyParameters();


            // Fill comboboxes & set index
            PopulateAssorments(comboBoxAssortment);
            PopulateLanguages(comboBoxLanguage);


            // Events
            textBox1.TextChanged += new TextChangedEventHandler(textBox1_TextChanged);
            textBox2.TextChanged += new TextChangedEventHandler(textBox2_TextChanged);
            Initializing = false;


        }

        /// <summary>
        /// Rebuilds the nominal outer choices for the current assortment: index 0 is the DN option,
        /// 1 outer with DN, 2 outer in mm. The US assortment gets index 0 only.
        /// </summary>
        private void fillComboBoxNominalUseOuter()
        {

           

            // Clearing the items drops the selection to -1. The flag keeps the selection handler
            // from mapping that -1 to both flags false before the stored flags are read below.
            initiatingNominalOuters = true;
            comboBoxNominalUseOuter.Items.Clear();

            comboBoxNominalUseOuter.Items.Add(GUIStrings.GetGUIString("forms_outerDN"));
            if (!formusersettings.Assortment.Equals("US"))
            {
                comboBoxNominalUseOuter.Items.Add(GUIStrings.GetGUIString("forms_outerDoDN"));
                comboBoxNominalUseOuter.Items.Add(GUIStrings.GetGUIString("forms_outerDomm"));
                // Cleared before SelectedIndex is set, so the selection handler writes the chosen
                // index back into the working copy. NominalUseOuter false gives 0; true with DN
                // gives 1; true without DN gives 2.
                initiatingNominalOuters = false;

                if (formusersettings.NominalUseOuter)
                {
                    if (formusersettings.NominalUseOuterDN)
                    {
                        comboBoxNominalUseOuter.SelectedIndex = 1;
                      
                    }
                    else
                    {
                        comboBoxNominalUseOuter.SelectedIndex = 2;
                      
                    }
                }
                else
                {
                    comboBoxNominalUseOuter.SelectedIndex = 0;
                }
            }
            else
            {
                // With only one option, index 0 makes the selection handler set both
                // NominalUseOuter flags to false, whatever was stored.
                initiatingNominalOuters = false;
                comboBoxNominalUseOuter.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Maps the shown language description back to its key in the current assortment, then
        /// applies that assortment's default compliance boxes and refreshes their visibility.
        /// </summary>
        private void ComboBoxLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // combobox language has been changed, update the language (language sort code) in the form user settings
            if (RALRETIAClassAssortment.Assortments.TryGetValue(formusersettings.Assortment, out var _assort))
            {
                // If no description matches, Language keeps its previous value; with duplicate
                // descriptions the last match wins.
                foreach (var elem in _assort.LangAssortments)
                {
                    if (elem.Value.DescLang.GetLangDesc().Equals(comboBoxLanguage.SelectedValue))
                    {
                        formusersettings.Language = elem.Key;
                    }
                }
            }
            // Skipped during construction so the stored compliance flags are not replaced by these
            // defaults. Other assortments keep their boxes here, and UpdateFamilyParameters then
            // clears them.
            if (!Initializing)
            {
                // set the compliance
                if (formusersettings.AssortmentIsEU_nlNL())
                {


                    checkBoxNLRS.IsChecked = true;
                    checkBoxUOB.IsChecked = false;
                    checkBoxBERS.IsChecked = false;
                    checkBoxNBSCobie.IsChecked = false;

                }
                else if (formusersettings.AssortmentIsEU_BE())
                {


                    checkBoxNLRS.IsChecked = false;
                    checkBoxUOB.IsChecked = false;
                    checkBoxBERS.IsChecked = false;
                    checkBoxNBSCobie.IsChecked = false;
                }
                else if (formusersettings.AssortmentIsUK())
                {


                    checkBoxNLRS.IsChecked = false;
                    checkBoxUOB.IsChecked = false;
                    checkBoxBERS.IsChecked = false;
                    checkBoxNBSCobie.IsChecked = true;
                }
            }
            UpdateFamilyParameters();
        }

        /// <summary>
        /// Index 2 gives (NominalUseOuter true, DN false); index 1 gives (true, true). Index 0 and
        /// the -1 of an empty selection give (false, false).
        /// </summary>
        private void ComboBoxNominalUseOuter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            if (!initiatingNominalOuters)
            {


                if (comboBoxNominalUseOuter.SelectedIndex == 2)
                {
                    formusersettings.NominalUseOuter = true;
                    formusersettings.NominalUseOuterDN = false;
                }
                else
                {
                    if (comboBoxNominalUseOuter.SelectedIndex == 1)
                    {
                        formusersettings.NominalUseOuter = true;
                        formusersettings.NominalUseOuterDN = true;

                    }
                    else
                    {
                        formusersettings.NominalUseOuter = false;
                        formusersettings.NominalUseOuterDN = false;
                    }
                }
            }
        }

        /// <summary>
        /// Maps the shown description back to an assortment key, then rebuilds everything that
        /// depends on the assortment: product series, languages, compliance boxes and nominal outer
        /// options.
        /// </summary>
        private void ComboBoxAssortment_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // combobox asortment has been changed
            var _change = false;
            foreach (var _assortkey in RALRETIAClassAssortment.Assortments)
            {

                if (_assortkey.Value.DescLang.GetLangDesc().Equals(comboBoxAssortment.SelectedValue))
                {
                    if (!formusersettings.Assortment.Equals(_assortkey.Key))
                    {
                        formusersettings.Assortment = _assortkey.Key;
                        _change = true;
                    }
                }

            }
            // Only a real change of key reinitialises the view model, so reselecting the same
            // assortment keeps the current product series selection.
            if (_change) {

                SettingsViewModel.Init(formusersettings.HideProductSeries,formusersettings.Assortment);
            }

            // Languages are rebuilt for the new assortment; if the current language is not in it,
            // PopulateLanguages falls back to index 0.
            PopulateLanguages(comboBoxLanguage);
            UpdateFamilyParameters();

            // Refilled last so that a switch to US drops to the single option and resets both
            // NominalUseOuter flags.
            fillComboBoxNominalUseOuter();
        }

        /// <summary>
        /// Shows the compliance boxes for the current assortment: nlNL shows NLRS and UOB, BE shows
        /// BERS, UK shows NBS Cobie. For any other assortment every box is hidden and unchecked. It
        /// only changes visibility for the three named assortments and leaves their check states
        /// alone.
        /// </summary>
        private void UpdateFamilyParameters()
        {
            // set visibility of parameters

            if (formusersettings.AssortmentIsEU_nlNL())
            {
                labelParameters.Visibility = System.Windows.Visibility.Visible;
                checkBoxNLRS.Visibility = System.Windows.Visibility.Visible;
                checkBoxUOB.Visibility = System.Windows.Visibility.Visible;
                checkBoxBERS.Visibility = System.Windows.Visibility.Collapsed;
                checkBoxNBSCobie.Visibility = System.Windows.Visibility.Collapsed;

            }
            else if (formusersettings.AssortmentIsEU_BE())
            {
                labelParameters.Visibility = System.Windows.Visibility.Visible;
                checkBoxNLRS.Visibility = System.Windows.Visibility.Collapsed;
                checkBoxUOB.Visibility = System.Windows.Visibility.Collapsed;
                checkBoxBERS.Visibility = System.Windows.Visibility.Visible;
                checkBoxNBSCobie.Visibility = System.Windows.Visibility.Collapsed;
            }
            else if (formusersettings.AssortmentIsUK())
            {
                labelParameters.Visibility = System.Windows.Visibility.Visible;
                checkBoxNLRS.Visibility = System.Windows.Visibility.Collapsed;
                checkBoxUOB.Visibility = System.Windows.Visibility.Collapsed;
                checkBoxBERS.Visibility = System.Windows.Visibility.Collapsed;
                checkBoxNBSCobie.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                // Unchecking here is what clears stale compliance choices after a switch to an
                // assortment without compliance parameters.
                labelParameters.Visibility = System.Windows.Visibility.Collapsed;
                checkBoxNLRS.IsChecked = false;
                checkBoxUOB.IsChecked = false;
                checkBoxBERS.IsChecked = false;
                checkBoxNBSCobie.IsChecked = false;

                checkBoxNLRS.Visibility = System.Windows.Visibility.Collapsed;
                checkBoxUOB.Visibility = System.Windows.Visibility.Collapsed;
                checkBoxBERS.Visibility = System.Windows.Visibility.Collapsed;
                checkBoxNBSCobie.Visibility = System.Windows.Visibility.Collapsed;
            }


            checkBoxNBSCobie.IsEnabled = !checkBoxNBSCobie.IsVisible;

        }

        /// <summary>
        /// Re-runs the license check on the working copy's email and key at each call, so the
        /// status label and key lock follow every keystroke.
        /// </summary>
        private void Updatelabellicensestatus()
        {
            // Show license status message for user registration

            if (GlobalClass.MyGlobals.MyLicense.CheckLicense(formusersettings.License_Email, formusersettings.License_Key))
            {
                this.textBox2.IsReadOnly = true;
                this.labelLicensestatus.Content = GUIStrings.GetGUIString("forms_activated");
            }
            else
            {
                this.textBox2.IsReadOnly = false;
                this.labelLicensestatus.Content = GUIStrings.GetGUIString("forms_notactivated");
            }
        }

        /// <summary>
        /// Adds one description per assortment, in dictionary enumeration order, and selects the
        /// stored assortment. Called once, so the list is not cleared first.
        /// </summary>
        private void PopulateAssorments(ComboBox cm)
        {
            foreach (KeyValuePair<string, RALRETIAClassAssortment.AssortmentInfo> _assortkey in RALRETIAClassAssortment.Assortments)
            {
                _ = cm.Items.Add(_assortkey.Value.DescLang.GetLangDesc());
            }
            if (cm.Items.Count > 0)
            {
                if (RALRETIAClassAssortment.Assortments.TryGetValue(formusersettings.Assortment, out var _assort))
                {
                    // IndexOf returns -1 when the description is absent, which the check below
                    // turns into index 0.
                    cm.SelectedIndex = cm.Items.IndexOf(_assort.DescLang.GetLangDesc());
                }



                if (cm.SelectedIndex == -1)
                {
                    cm.SelectedIndex = 0;
                }
            }

        }

        /// <summary>
        /// Rebuilds the language list from the current assortment and selects the stored language,
        /// or the first entry if it is missing. If the assortment key is not found, the list and
        /// selection are left unchanged.
        /// </summary>
        private void PopulateLanguages(ComboBox cm)
        {

            if (RALRETIAClassAssortment.Assortments.TryGetValue(formusersettings.Assortment, out var _assort))
            {
                cm.Items.Clear();
                foreach (var _language in _assort.LangAssortments)
                {
                    _ = cm.Items.Add(_language.Value.DescLang.GetLangDesc());
                }
                if (cm.Items.Count > 0)
                {
                    if (_assort.LangAssortments.TryGetValue(formusersettings.Language, out var _langer))
                    {
                        cm.SelectedIndex = cm.Items.IndexOf(_langer.DescLang.GetLangDesc());
                    }

                    if (cm.SelectedIndex == -1)
                    {
                        cm.SelectedIndex = 0;
                    }
                }
                // Called only when the assortment was found.
                UpdateFamilyParameters();
            }
        }

        #region "Events"
        /// <summary>
        /// Stores the trimmed lower-case form rather than the box text, so the license check and
        /// the OK comparison see " AbC " as "abc".
        /// </summary>
        private void textBox1_TextChanged(object sender, EventArgs e)
        {
            // Save registration email, as every change is saved

            formusersettings.License_Email = textBox1.Text.Trim().ToLower();
            Updatelabellicensestatus();
        }

        /// <summary>
        /// Same as the email handler, but upper-case: " aBc " is stored as "ABC".
        /// </summary>
        private void textBox2_TextChanged(object sender, EventArgs e)
        {
            // Save registration key, as every change is saved

            formusersettings.License_Key = textBox2.Text.Trim().ToUpper();
            Updatelabellicensestatus();
        }

        #endregion

        /// <summary>
        /// Checks the fields in a fixed order and stops at the first difference: assortment,
        /// language, email, key, nominal outer flags, compliance boxes, then product series. A
        /// write-back follows only when something changed and the license passes. DialogResult true
        /// is set whenever the license passes, even with no change, so the caller must read
        /// UserSettingsChanged.
        /// </summary>
        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            // there has been changes, copy all properties back into the usersettings
            UserSettingsChanged = !UsersettingsReturn.Assortment.Equals(formusersettings.Assortment);
            if (!UserSettingsChanged)
            {
                UserSettingsChanged = !UsersettingsReturn.Language.Equals(formusersettings.Language);
            }
            if (!UserSettingsChanged)
            {
                // Null to non-null counts as a change. Non-null to null also counts, because
                // Equals(null) is false. Two nulls count as unchanged.
                UserSettingsChanged = (UsersettingsReturn.License_Email == null && formusersettings.License_Email != null);
                if (!UserSettingsChanged && UsersettingsReturn.License_Email != null) UserSettingsChanged = !UsersettingsReturn.License_Email.Equals(formusersettings.License_Email);
            }
            if (!UserSettingsChanged)
            {
                UserSettingsChanged = (UsersettingsReturn.License_Key == null && formusersettings.License_Key != null);
                if (!UserSettingsChanged && UsersettingsReturn.License_Key != null) UserSettingsChanged = !UsersettingsReturn.License_Key.Equals(formusersettings.License_Key);
            }
            if (!UserSettingsChanged)
            {
                UserSettingsChanged = UsersettingsReturn.NominalUseOuter != formusersettings.NominalUseOuter || UsersettingsReturn.NominalUseOuterDN != formusersettings.NominalUseOuterDN;
            }
            // formusersettings compliance flags are set only in the constructor, so the boxes are
            // compared with their values when the dialog opened. The comparison of bool? with bool
            // treats an unset box as differing.
            if (!UserSettingsChanged && formusersettings.AssortmentIsEU_nlNL())
            {
                UserSettingsChanged = checkBoxUOB.IsChecked != formusersettings.UOBcompliant || checkBoxNLRS.IsChecked != formusersettings.NLRScompliant;
            }
            else if (!UserSettingsChanged && formusersettings.AssortmentIsEU_BE())
            {
                UserSettingsChanged = checkBoxBERS.IsChecked != formusersettings.BERScompliant;
            }
            else if (!UserSettingsChanged && formusersettings.AssortmentIsUK())
            {
                UserSettingsChanged = checkBoxNBSCobie.IsChecked != formusersettings.NBSCobiecompliant;
            }
            // The product series lists are compared by count and then membership, so order does
            // not matter. For example, stored [A, B] and edited [B, A] count as unchanged. A null
            // stored list counts as empty.
            if (!UserSettingsChanged)
            {

                List<String> _FormCL;
                List<String> _usersettingsCL;
                _FormCL = SettingsViewModel.HideProductSeries;
                _usersettingsCL = UsersettingsReturn.HideProductSeries;

                if (_usersettingsCL == null)
                {
                    _usersettingsCL = new List<String>();
                }
                UserSettingsChanged = (_usersettingsCL.Count != _FormCL.Count);
                if (!UserSettingsChanged)
                {
                    foreach (String itm in _usersettingsCL)
                    {
                        if (!_FormCL.Contains(itm))
                        {
                            UserSettingsChanged = true;
                            break;
                        }
                    }
                }
            }
            // the caller's settings change only when the dialog can end with OK
            if (UserSettingsChanged && GlobalClass.MyGlobals.MyLicense.CheckLicense(formusersettings.License_Email, formusersettings.License_Key))
            {
                UsersettingsReturn.Assortment = formusersettings.Assortment;
                UsersettingsReturn.License_Email = formusersettings.License_Email;
                UsersettingsReturn.License_Key = formusersettings.License_Key;

                // If the chosen language is not offered by the assortment, the first language of
                // that assortment is stored instead. If the assortment key is unknown, Language is
                // not written.
                if (RALRETIAClassAssortment.Assortments.TryGetValue(formusersettings.Assortment, out var _assort))
                {
                    if (_assort.LangAssortments.TryGetValue(formusersettings.Language, out var _langer))
                    {
                        UsersettingsReturn.Language = formusersettings.Language;
                    }
                    else
                    {

                        UsersettingsReturn.Language = _assort.LangAssortments.First().Value.Language;

                    }

                }


                // Only the flags that belong to the stored assortment are kept; every other flag
                // is forced false, so stale flags from another assortment are not saved.
                if (UsersettingsReturn.AssortmentIsEU_nlNL())
                {
                    UsersettingsReturn.NBSCobiecompliant = false;
                    UsersettingsReturn.NLRScompliant = (bool)checkBoxNLRS.IsChecked;
                    // UOB is saved only together with NLRS, in line with the rule the checkbox
                    // handlers keep.
                    UsersettingsReturn.UOBcompliant = (bool)(checkBoxNLRS.IsChecked.Value ? checkBoxUOB.IsChecked : false);
                    UsersettingsReturn.BERScompliant = false;
                }
                else if (UsersettingsReturn.AssortmentIsEU_BE())
                {
                    UsersettingsReturn.NBSCobiecompliant = false;
                    UsersettingsReturn.NLRScompliant = false;
                    UsersettingsReturn.UOBcompliant = false;
                    UsersettingsReturn.BERScompliant = (bool)checkBoxBERS.IsChecked;
                }
                else if (UsersettingsReturn.AssortmentIsUK())
                {
                    UsersettingsReturn.NBSCobiecompliant = (bool)checkBoxNBSCobie.IsChecked;
                    UsersettingsReturn.UOBcompliant = false;
                    UsersettingsReturn.NLRScompliant = false;
                    UsersettingsReturn.BERScompliant = false;
                }
                else
                {
                    UsersettingsReturn.NBSCobiecompliant = false;
                    UsersettingsReturn.UOBcompliant = false;
                    UsersettingsReturn.NLRScompliant = false;
                    UsersettingsReturn.BERScompliant = false;
                }

                UsersettingsReturn.NominalUseOuter = formusersettings.NominalUseOuter;
                UsersettingsReturn.NominalUseOuterDN = formusersettings.NominalUseOuterDN;
                UsersettingsReturn.HideProductSeries = SettingsViewModel.HideProductSeries;
            }


            // Without a valid license the dialog stays open with a message. With one, setting
            // DialogResult closes a window shown by ShowDialog.
            if (!GlobalClass.MyGlobals.MyLicense.CheckLicense(formusersettings.License_Email, formusersettings.License_Key))
            {
                MessageBox.Show(GUIStrings.GetGUIString("forms_errornotactivated"), "Lorbevia Design Services", MessageBoxButton.OK);
                return;


            }
            else
            {
                this.DialogResult = true;
                return;
            }


        }

        /// <summary>
        /// Ends the dialog without running the write-back in ButtonOK_Click.
        /// </summary>
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        /// <summary>
        /// Only refreshes compliance visibility.
        /// </summary>
        private void comboBoxLanguage_SelectionChanged_1(object sender, SelectionChangedEventArgs e)
        {
            UpdateFamilyParameters();
        }

        /// <summary>
        /// Checking UOB sets NLRS. The NLRS handler then clears BERS, so UOB, NLRS and BERS never
        /// end up checked together.
        /// </summary>
        private void checkBoxUOB_Checked(object sender, RoutedEventArgs e)
        {
            // UOB compliant needs also to have NLRS compliant .
            if (!Initializing)
            {
                if (checkBoxUOB.IsChecked.GetValueOrDefault())
                {
                    checkBoxNLRS.IsChecked = true;
                }
            }

            UpdateFamilyParameters();
        }

        /// <summary>
        /// Reads the box's current state rather than the event kind, so the same handler covers
        /// checking and unchecking. NLRS and BERS exclude each other, and UOB cannot stay checked
        /// without NLRS.
        /// </summary>
        private void checkBoxNLRS_Checked(object sender, RoutedEventArgs e)
        {
            // NLRS uncheck then UOB should uncheck

            if (!Initializing)
            {
                if (!checkBoxNLRS.IsChecked.GetValueOrDefault())
                {
                    checkBoxUOB.IsChecked = false;
                }
                else
                {
                    if (!Initializing)
                    {
                        if (checkBoxBERS.IsChecked.GetValueOrDefault())
                        {
                            if (checkBoxNLRS.IsChecked.GetValueOrDefault())
                            {
                                checkBoxBERS.IsChecked = false;
                            }

                        }
                    }
                }
            }

            UpdateFamilyParameters();
        }

        private void checkBoxNBSCobie_Checked(object sender, RoutedEventArgs e)
        {
            UpdateFamilyParameters();
        }

        private void comboBoxHideProductSeries_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// Shared by the product series checkboxes. Only the box whose content equals the localized
        /// select-all text acts, setting every view-model item's IsSelected to its own state; the
        /// other boxes are handled through the view model.
        /// </summary>
        private void CheckBox_HideProductSeries_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox cb = (CheckBox)sender;
            // The null test comes first because Content is called with Equals, which needs a
            // non-null object.
            if (cb.Content!=null && cb.Content.Equals(GUIStrings.GetGUIString("forms_brandseriesselectall")))
            {
                // select all settings
                var _check = cb.IsChecked.GetValueOrDefault();
                foreach (var itm in this.SettingsViewModel.ProductSeriesItemsCollections)
                {
                    itm.IsSelected = _check;
                }
            }
        }

        /// <summary>
        /// Checking BERS clears NLRS and UOB, the mirror of the NLRS handler's rule.
        /// </summary>
        private void checkBoxBERS_Checked(object sender, RoutedEventArgs e)
        {
            if (!Initializing)
            {
                if (checkBoxBERS.IsChecked.GetValueOrDefault())
                {
                    if (checkBoxNLRS.IsChecked.GetValueOrDefault())
                    {
                        checkBoxNLRS.IsChecked = false;
                        checkBoxUOB.IsChecked = false;
                    }

                }

            }
            UpdateFamilyParameters();
        }

        /// <summary>
        /// Opens the version window without blocking, so the settings dialog stays usable.
        /// </summary>
        private void hyperlinkLabel_Click(object sender, RoutedEventArgs e)
        {
            FormWPFVersionInfo versies = new FormWPFVersionInfo();
            versies.Show();
        }

        // Publics

        public RALRETIAClassUserSettings UsersettingsReturn;

        /// <summary>
        /// Set by ButtonOK_Click. The caller reads it after a true DialogResult to learn whether
        /// UsersettingsReturn was rewritten.
        /// </summary>
        public bool UserSettingsChanged;

        // Privates
        private RALRETIAClassUserSettings formusersettings;
        /// <summary>
        /// Created with the form and set as DataContext in the constructor; it is reinitialised
        /// when the assortment key changes.
        /// </summary>
        private MyViewModel SettingsViewModel = new MyViewModel();
        /// <summary>
        /// True only while the constructor runs. The checkbox and language handlers test it to skip
        /// rule enforcement and default resets.
        /// </summary>
        private Boolean  Initializing;
        /// <summary>
        /// True while the nominal outer combo box is being rebuilt, so that its selection handler
        /// ignores the changes.
        /// </summary>
        private Boolean initiatingNominalOuters;

       





    }
}
