/*
 * A dialog that lets the user narrow a pipe connection down in a cascade: application, then
 * approval, material, pipe type and finally connection series. Each level is filled from catalogue
 * lookups filtered by the keys already stored in the shared PipeConnSettings object. Each
 * selection handler writes its key back into that object and repopulates the lists below it, so
 * the settings always hold the current choice. The per-level dictionaries map catalogue keys to
 * displayed items, and handlers turn a selected item back into its key by matching its text. OK
 * copies the standard-fittings flag and ends the dialog with true.
 */
namespace CalvoMex.WPF
{
    using CalvoMex.BLogic;
    using CalvoMex.Data;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>Interaction logic for FormWPFPipeConn.xaml.</summary>
    public partial class FormWPFPipeConn : Window
    {
        /// <summary>
        /// Caller-owned settings, changed in place by every selection handler. A cancelled dialog
        /// therefore still leaves the last selections in it, and only OnlyStandardFittings waits
        /// for OK.
        /// </summary>
        private PipeConnSettings formPipeConnSettings;
        /// <summary>
        /// Used only by the connection-series handler to ask whether the chosen pipe type already
        /// exists, which sets the OK button caption.
        /// </summary>
        private RevitImport Exporter;
        /// <summary>
        /// Maps application key to displayed item; its Values collection is bound directly as the
        /// combo box ItemsSource.
        /// </summary>
        private Dictionary<string, GUIComboItem> dictApplication = [];
        /// <summary>
        /// Maps approval key to displayed item, rebuilt whenever the application changes.
        /// </summary>
        private Dictionary<string, GUIComboItem> dictApproval = [];
        /// <summary>
        /// Maps material key to its description; the material box holds these plain strings rather
        /// than GUIComboItem entries.
        /// </summary>
        private Dictionary<string, string> dictMaterial = [];
        /// <summary>
        /// Maps pipe type key to displayed item, filtered by application, approval and material.
        /// </summary>
        private Dictionary<string, GUIComboItem> dictPipetype = [];
        /// <summary>
        /// Maps connection series key to displayed item, filtered by pipe type, application and
        /// approval.
        /// </summary>
        private Dictionary<string, GUIComboItem> dictBrandseries = [];

        /// <summary>Initializes a new instance of the <see cref="FormWPFPipeConn"/> class.</summary>
        public FormWPFPipeConn(PipeConnSettings settings)
        {
            // Stored before anything else so later calls that read the selected keys have them.
            formPipeConnSettings = settings;
            InitializeComponent();
            GlobalClass.MyGlobals.SetWindowParent(this);
            Icon = GlobalClass.MyGlobals.SetWindowIconLANDELIA();
            ImageLandelia.Source = GlobalClass.MyGlobals.LoadFromEmbeddedresources(GlobalClass.MyGlobals.MyAssembly, "logo_signature.png");

            if (Exporter == null)
            {
                Exporter = new RevitImport(AlgoliaDataConnect.AlgoliaDb);
            }

            // HEADER
            headerApplication.Text = GUIStrings.GetGUIString("formp_application");
            headerApproval.Text = GUIStrings.GetGUIString("formp_approval");
            headerMaterial.Text = GUIStrings.GetGUIString("formp_pipematerial");
            headerPipetype.Text = GUIStrings.GetGUIString("formp_pipetype");
            headerBrandseries.Text = GUIStrings.GetGUIString("formp_connection");

            // CANCEL BUTTON
            buttonCancel.Content = GUIStrings.GetGUIString("form_cancelbutton");
            checkBoxStandard.Content = GUIStrings.GetGUIString("formp_standard");
            // The checkbox starts from the stored flag; ButtonOK_Click writes it back.
            checkBoxStandard.IsChecked = formPipeConnSettings.OnlyStandardFittings;
            buttonOK.Content = GUIStrings.GetGUIString("formp_buttonloadconnection");

            // WINDOW TITLE
            Title = GUIStrings.GetGUIString("formp_title");

            // NO ALGOLIA CONNECTION
            if (!AlgoliaDataConnect.AlgoliaDb.ConnectedToAlgolia)
            {
                // Without a connection the lists cannot be filled, so the window closes before any
                // population runs.
                this.Close();
                return;
            }

            // POPULATE LIST BOXES
            PopulateListBoxApplication(listBoxApplication);
            // PopulateListBoxApplication has already filled the approval list, so approval is
            // filled twice here. Each later call reads the keys the earlier one may have left in
            // the settings.
            PopulateListBoxMaterial(listBoxMaterial);
            PopulateListBoxApproval(listBoxApproval);
            PopulateListBoxPipetype(listBoxPipetype);
            PopulateListBoxBrandseries(listBoxBrandseries);
        }

        /// <summary>Select a item in a list box.</summary>
        /// <param name="lv">List box to select in.</param>
        /// <param name="dict">Dictionary with strings.</param>
        /// <param name="selectedItem">Key of the item.</param>
        private void listBoxToSelectItem(ListBox lv, Dictionary<string, string> dict, string selectedItem)
        {
            // selectedItem must not be null, because Dictionary.TryGetValue throws on a null key.
            // A key whose text is missing from the items gives IndexOf -1, which clears the
            // selection.
            if (dict.TryGetValue(selectedItem, out string value))
            {
                lv.SelectedIndex = lv.Items.IndexOf(value);
            }
            else
            {
                // An unknown key falls back to the first entry, so a list with items always gets a
                // selection; an empty list gets -1.
                if (lv.Items.Count > 0)
                {
                    lv.SelectedIndex = 0;
                }
                else
                {
                    lv.SelectedIndex = -1;
                }
            }
        }

        /// <summary>Select a item in a combo box.</summary>
        /// <param name="lv">Combo box to select in.</param>
        /// <param name="dict">Dictionary with items.</param>
        /// <param name="selectedItem">Key of the item.</param>
        private void comboBoxToSelectItemPict(ComboBox lv, Dictionary<string, GUIComboItem> dict, string selectedItem)
        {
            int index;
            // The items come from dict.Values, so the item stored for the key is the one found in
            // the list. For example, a stored key whose item is third in display order gives index
            // 2.
            if (dict.TryGetValue(selectedItem, out GUIComboItem value))
            {
                /* retrieve index of the current item */
                index = lv.Items.IndexOf(value);
            }
            else
            {
                /* nothing found, so preselect the first */
                if (lv.Items.Count > 0)
                {
                    index = 0;
                }
                else
                {
                    index = -1;
                }
            }

            /* do the selection */
            if (index != lv.SelectedIndex)
            {
                lv.SelectedIndex = index;
            }
        }

        /// <summary>Select a item in a combo box.</summary>
        /// <param name="lv">Combo box to select in.</param>
        /// <param name="dict">Dictionary with strings.</param>
        /// <param name="selectedItem">Key of the item.</param>
        private void comboBoxToSelectItem(ComboBox lv, Dictionary<string, string> dict, string selectedItem)
        {
            // Same logic as listBoxToSelectItem, for a combo box holding plain strings such as the
            // material list.
            if (dict.TryGetValue(selectedItem, out string value))
            {
                lv.SelectedIndex = lv.Items.IndexOf(value);
            }
            else
            {
                if (lv.Items.Count > 0)
                {
                    lv.SelectedIndex = 0;
                }
                else
                {
                    lv.SelectedIndex = -1;
                }
            }
        }

        /// <summary>Selection changed event handler.</summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">The instance containing the event data.</param>
        private void listBoxBrandseries_SelectionChanged(object sender, EventArgs e)
        {
            // With no connection series loaded, neither the stored key nor the OK caption changes.
            if (dictBrandseries.Count > 0)
            {
                if (listBoxBrandseries.SelectedItem != null)
                {
                    GUIComboItem myItem = (GUIComboItem)listBoxBrandseries.SelectedItem;
                    // Reverse lookup by displayed text. If two series share a text, the first pair
                    // in the dictionary's enumeration wins, and First throws if none matches.
                    string selected = dictBrandseries.First(x => x.Value.Text.Equals(myItem.Text.ToString())).Key;
                    formPipeConnSettings.SelectedConnseries = selected;
                }

                // The existence check uses all four selected keys. The caption only tells the user
                // whether loading would reuse an existing type.
                if (!Exporter.ExistsPipeType(formPipeConnSettings.SelectedApplication, formPipeConnSettings.SelectedApproval, formPipeConnSettings.SelectedConnseries, formPipeConnSettings.SelectedPipeType))
                {
                    buttonOK.Content = GUIStrings.GetGUIString("formp_buttonloadconnection");
                }
                else
                {
                    buttonOK.Content = GUIStrings.GetGUIString("formp_buttonloadconnection_exists");
                }
            }
        }

        /// <summary>Selection changed event handler.</summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">The instance containing the event data.</param>
        private void listBoxPipetype_SelectionChanged(object sender, EventArgs e)
        {
            // An empty list or a missing selection clears the stored pipe type to "", so the
            // connection series lookup below runs with an empty key.
            if (dictPipetype.Count > 0 && listBoxPipetype.SelectedItem != null)
            {
                GUIComboItem myItem = (GUIComboItem)listBoxPipetype.SelectedItem;
                string selected = dictPipetype.First(x => x.Value.Text.Equals(myItem.Text.ToString())).Key;
                formPipeConnSettings.SelectedPipeType = selected;
            }
            else
            {
                formPipeConnSettings.SelectedPipeType = "";
            }

            // Only the connection series depends on the pipe type, so that is the only list
            // rebuilt.
            PopulateListBoxBrandseries(listBoxBrandseries);
        }

        /// <summary>Selection changed event handler.</summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">The instance containing the event data.</param>
        private void listBoxMaterial_SelectionChanged(object sender, EventArgs e)
        {
            if (dictMaterial.Count > 0)
            {
                if (listBoxMaterial.SelectedItem != null)
                {
                    // Material items are plain strings, so the lookup compares the item's ToString
                    // with the dictionary values.
                    string selected = dictMaterial.First(x => x.Value.Equals(listBoxMaterial.SelectedItem.ToString())).Key;
                    formPipeConnSettings.SelectedMaterial = selected;
                }
            }

            // A material change only narrows pipe types; the pipe type change then reaches the
            // connection series.
            PopulateListBoxPipetype(listBoxPipetype);
        }

        /// <summary>Selection changed event handler.</summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">The instance containing the event data.</param>
        private void listBoxApproval_SelectionChanged(object sender, EventArgs e)
        {
            // The stored approval is left unchanged when the list is empty or has no selection.
            if (dictApproval.Count > 0)
            {
                if (listBoxApproval.SelectedItem != null)
                {
                    GUIComboItem myItem = (GUIComboItem)listBoxApproval.SelectedItem;
                    string selected = dictApproval.First(x => x.Value.Text.Equals(myItem.Text.ToString())).Key;
                    formPipeConnSettings.SelectedApproval = selected;
                }
            }

            // Material, pipe type and connection series all filter on the approval key, so all
            // three are rebuilt in dependency order.
            PopulateListBoxMaterial(listBoxMaterial);
            PopulateListBoxPipetype(listBoxPipetype);
            PopulateListBoxBrandseries(listBoxBrandseries);
        }

        /// <summary>Selection changed event handler.</summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">The instance containing the event data.</param>
        private void listBoxApplication_SelectionChanged(object sender, EventArgs e)
        {
            // The stored application stays as it was when nothing is selected, so the lists below
            // still filter on the previous key.
            if (dictApplication.Count > 0)
            {
                if (listBoxApplication.SelectedItem != null)
                {
                    GUIComboItem myItem = (GUIComboItem)listBoxApplication.SelectedItem;
                    string selected = dictApplication.First(x => x.Value.Text.Equals(myItem.Text.ToString())).Key;
                    formPipeConnSettings.SelectedApplication = selected;
                }
            }

            // Approval, material and pipe type depend on the application. The connection series is
            // not rebuilt here.
            PopulateListBoxApproval(listBoxApproval);
            PopulateListBoxMaterial(listBoxMaterial);
            PopulateListBoxPipetype(listBoxPipetype);
        }

        private void PopulateListBoxApplication(ComboBox lv)
        {
            lv.IsEnabled = true;
            lv.Items.Clear();
            
            // Collects key and language description first so the entries can be sorted by
            // description before the shown dictionary is built. A repeated application key would
            // make Add throw.
            Dictionary<string, string> dict = [];
            foreach (string item in RALRETIAClassApplications.ApplicationsPipetype)
            {
                string desc = AlgoliaDataConnect.AlgoliaDb.GetApplicationLangDesc(item);
                dict.Add(item, desc);
            }

            dictApplication.Clear();
            // Entries are added in ascending description order, for example "Gas" before "Heating"
            // before "Water".
            foreach (var item in dict.OrderBy(key => key.Value))
            {
                GUIComboItem gUIComboItem = new GUIComboItem
                {
                    Text = item.Value,
                    ToolTipText = item.Value,
                    Image = RALRETIAClassApplications.GetApplicationImage(item.Key, false),
                };
                this.dictApplication.Add(item.Key, gUIComboItem);
            }

            // Outside the "EU" assortment a "-" entry is appended after the sorted entries, so it
            // comes last and has no image.
            if (!GlobalClass.MyGlobals.MyUserSettings.Assortment.Equals("EU"))
            {
                GUIComboItem lGUIComboItem = new GUIComboItem
                {
                    Text = "-",
                    ToolTipText = "-",
                    Image = null,
                };
                this.dictApplication.Add("-", lGUIComboItem);
            }

            // Dictionary value collections do not report changes to WPF, so Refresh is needed to
            // make the box re-read the rebuilt entries.
            lv.ItemsSource = this.dictApplication.Values;
            lv.Items.Refresh();
            // Restores the stored application, or falls back to the first entry when the stored
            // key is no longer offered.
            if (this.dictApplication.Count > 0)
            {
                comboBoxToSelectItemPict(lv, this.dictApplication, formPipeConnSettings.SelectedApplication);
            }

            // With zero or one entry there is nothing to choose, so the box is disabled.
            lv.IsEnabled = lv.Items.Count > 1;
            // Fills the approval list for whichever application the selection step left in the
            // settings.
            this.PopulateListBoxApproval(this.listBoxApproval);
        }

        private void PopulateListBoxApproval(ComboBox lv)
        {
            lv.IsEnabled = true;
            this.dictApproval.Clear();
            // Approvals are keyed by application and hold, for each approval key, the languages it
            // is offered in. An unknown application leaves the list empty.
            if (RALRETIAClassApprovals.Approvals.TryGetValue(formPipeConnSettings.SelectedApplication, out Dictionary<string, List<string>> ret))
            {
                foreach (KeyValuePair<string, List<string>> item in ret)
                {
                    // Only approvals listed for the user's language are offered.
                    if (item.Value.Contains(GlobalClass.MyGlobals.MyUserSettings.Language))
                    {
                        // The "-" approval needs no catalogue lookup and is shown without an
                        // image.
                        if (item.Key.Equals("-"))
                        {
                            GUIComboItem gUIComboItem = new GUIComboItem
                            {
                                Text = "-",
                                ToolTipText = "-",
                                Image = null,
                            };
                            this.dictApproval.Add(item.Key, gUIComboItem);
                        }
                        else
                        {
                            // Other approvals need both a mapped catalogue key and a description
                            // in ApprovalList; if either is missing, the approval is skipped
                            // without notice.
                            if (RALRETIAClassApprovals.GetApprovalsAlgoliaKey(item.Key, out string alg))
                            {
                                if (AlgoliaDataConnect.AlgoliaDb.ApprovalList.TryGetValue(alg, out string desc))
                                {
                                    GUIComboItem gUIComboItem = new GUIComboItem
                                    {
                                        Text = desc,
                                        ToolTipText = desc,
                                        Image = RALRETIAClassApprovals.GetApprovalImage(item.Key, false),
                                    };
                                    this.dictApproval.Add(item.Key, gUIComboItem);
                                }
                            }
                        }
                    }
                }
            }

            // Same binding, refresh, reselect and enable steps as the application list.
            lv.ItemsSource = this.dictApproval.Values;
            lv.Items.Refresh();
            if (this.dictApproval.Count > 0)
            {
                comboBoxToSelectItemPict(lv, this.dictApproval, formPipeConnSettings.SelectedApproval);
            }

            lv.IsEnabled = lv.Items.Count > 1;
        }

        private void PopulateListBoxMaterial(ComboBox lv)
        {
            lv.IsEnabled = true;
            this.dictMaterial.Clear();
            lv.Items.Clear();
            // Materials are filtered by the stored application and approval keys; the result maps
            // material key to description.
            var ret = RALRETIAClassPipeConnection.GetMaterialsForApplication(formPipeConnSettings.SelectedApplication, formPipeConnSettings.SelectedApproval);
            foreach (var item in ret.OrderBy(key => key.Value))
            {
                this.dictMaterial.Add(item.Key, item.Value);
            }

            // Material entries go in as plain strings rather than through ItemsSource, which is
            // why comboBoxToSelectItem matches by text.
            foreach (var item in this.dictMaterial)
            {
                lv.Items.Add(item.Value);
            }

            if (lv.Items.Count > 0)
            {
                comboBoxToSelectItem(lv, this.dictMaterial, formPipeConnSettings.SelectedMaterial);
            }

            // A single material is still selected but cannot be changed.
            lv.IsEnabled = lv.Items.Count > 1;
        }

        private void PopulateListBoxPipetype(ComboBox lv)
        {
            lv.IsEnabled = true;
            this.dictPipetype.Clear();
            // Pipe types depend on application, approval and material; a change to any of them
            // must come before this call.
            var ret = RALRETIAClassPipeConnection.GetPipetypesForApplication(formPipeConnSettings.SelectedApplication, formPipeConnSettings.SelectedApproval, formPipeConnSettings.SelectedMaterial);
            foreach (var item in ret.OrderBy(key => key.Value))
            {
                // Each pipe type shows the image of its product group, looked up by the pipe type
                // key.
                GUIComboItem gUIComboItem = new GUIComboItem
                {
                    Text = item.Value,
                    ToolTipText = item.Value,
                    Image = RALRETIAClassPipetype.GetPipetypeProductGroupImage(item.Key),
                };
                this.dictPipetype.Add(item.Key, gUIComboItem);
            }

            lv.ItemsSource = this.dictPipetype.Values;
            lv.Items.Refresh();
            if (this.dictPipetype.Count > 0)
            {
                comboBoxToSelectItemPict(lv, this.dictPipetype, formPipeConnSettings.SelectedPipeType);
            }

            lv.IsEnabled = lv.Items.Count > 1;
        }

        private void PopulateListBoxBrandseries(ComboBox lv)
        {
            lv.IsEnabled = true;
            this.dictBrandseries.Clear();

            // The lookup already returns displayable items, which are re-added in ascending text
            // order.
            var ret = RALRETIAClassPipeConnection.GetConnForPipetype(formPipeConnSettings.SelectedPipeType, formPipeConnSettings.SelectedApplication, formPipeConnSettings.SelectedApproval);
            foreach (var item in ret.OrderBy(key => key.Value.Text))
            {
                this.dictBrandseries.Add(item.Key, item.Value);
            }

            lv.ItemsSource = this.dictBrandseries.Values;
            lv.Items.Refresh();
            
            bool found = false;
            
            string resSeries = "";
            // An empty list skips the selection and warning steps, so found stays false and the
            // warning stays hidden.
            if (lv.Items.Count > 0)
            {
                comboBoxToSelectItemPict(lv, this.dictBrandseries, formPipeConnSettings.SelectedConnseries);

                // This reads SelectedConnseries after the selection step above, together with the
                // selected pipe type.
                var brps = RALRETIAClassPipeConnection.GetBrandSeriesForPipecon(formPipeConnSettings.SelectedPipeType, formPipeConnSettings.SelectedConnseries);
                foreach (var brp in brps)
                {
                    // The first brand series with a warning for the selected application stops the
                    // search, and its text in resSeries is the one shown.
                    found = RALRETIAClassApplicationBrandSerieWarning.GetWarning(formPipeConnSettings.SelectedApplication, brp, false, out resSeries);
                    if (found)
                    {
                        break;
                    }
                }
            }

            // As with the other lists, a single connection series is shown but locked.
            lv.IsEnabled = lv.Items.Count > 1;

            // Label and header are shown or hidden together, driven only by whether a warning was
            // found.
            if (found)
            {
                labelWarning.Visibility = Visibility.Visible;
                headerWarning.Visibility = Visibility.Visible;
            }
            else
            {
                labelWarning.Visibility = Visibility.Collapsed;
                headerWarning.Visibility = Visibility.Collapsed;
            }

            if (found)
            {
                labelWarning.Text = resSeries;
                headerWarning.Text = GUIStrings.GetGUIString("formp_warning");
            }
            else
            {
                // Only the header text is cleared; the label keeps its old text but is collapsed.
                headerWarning.Text = "";
            }
        }

        /// <summary>Ok button clicked event handler.</summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">The instance containing the event data.</param>
        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked.Value throws if the checkbox is in the indeterminate null state; otherwise
            // the flag goes back to the caller's settings.
            formPipeConnSettings.OnlyStandardFittings = checkBoxStandard.IsChecked.Value;
            // Setting DialogResult closes a window shown with ShowDialog and returns true to the
            // caller.
            DialogResult = true;
        }

        /// <summary>Cancel button clicked event handler.</summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">The instance containing the event data.</param>
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            // Returns false to ShowDialog; selections already written to the settings are not
            // undone.
            DialogResult = false;
        }
    }
}
