/*
 * A product-group selection runs comboBoxProductGroup_SelectionChanged, which rebuilds the
 * item-group list from the brand-series data and the Algolia connection and preselects a group.
 * Each item-group change reloads the items through UpdateItems. The catalogusSettings field is the
 * state these handlers share: it gives the preselections and the filters. ButtonOK_Click writes
 * the choice back either into that object or into the other global catalogue settings, then sets
 * DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CalvoMex.Data;

namespace CalvoMex.WPF
{
    /// <summary>
    /// Product catalogue: the user picks a product group (fitting or valve), an item group of the catalogue
    /// (itemgroups_&lt;Assortment&gt;.json, collection "catalogue", looked up in Algolia) and, where the group has several, an item.
    /// OK writes the choice into the catalogue settings that the commands pass to LoadfamilyFromForm.
    /// </summary>
    public partial class FormWPFCatalogue : Window
    {
        /// <summary>"fitting" or "valve" after OK; the commands then take MyCatalogusSettingsFittings or MyCatalogusSettingsValve.</summary>
        public string ProductGroup = "";

        /// <summary>One entry of the item group or item list.</summary>
        public class Row
        {
            /// <summary>
            /// WPF binding reads properties only, so Text is the one member of Row that binding can
            /// show.
            /// </summary>
            public string Text { get; set; }
            public string Code;
            /// <summary>
            /// Template, brand series and item group are set only for item-group rows; item rows
            /// leave them null.
            /// </summary>
            public string TemplateKey;
            public string BrandserieKey;
            public AlgoliaClassItemGroup ItemGroup;
        }

        private readonly CatalogusSettings catalogusSettings;
        /// <summary>
        /// Brand-series keys of the given pipe types, compared without case; rows of these series
        /// sort first.
        /// </summary>
        private readonly HashSet<string> projectBrandseries;

        public FormWPFCatalogue(CatalogusSettings settings, object a, object b, Dictionary<string, CatalogusFilterSettings> pipeTypes)
        {
            InitializeComponent();
            GlobalClass.MyGlobals.SetWindowParent(this);
            Icon = GlobalClass.MyGlobals.SetWindowIconLANDELIA();
            ImageLandelia.Source = GlobalClass.MyGlobals.LoadFromEmbeddedresources(GlobalClass.MyGlobals.MyAssembly, "logo_signature.png");
            catalogusSettings = settings;
            // brand series of the company pipe types in the project are listed first
            projectBrandseries = new HashSet<string>(pipeTypes.Values.SelectMany(f => f.brandserieKey), StringComparer.InvariantCultureIgnoreCase);

            Title = GUIStrings.GetGUIString("form_catalogue_title");
            labelProductGroup.Content = GUIStrings.GetGUIString("form_catalogue_productgroup");
            labelItemGroup.Content = GUIStrings.GetGUIString("form_catalogue_itemgroup");
            labelItem.Content = GUIStrings.GetGUIString("form_catalogue_item");
            checkBoxInsert.Content = GUIStrings.GetGUIString("form_catalogue_insert");
            checkBoxRegenerate.Content = GUIStrings.GetGUIString("form_catalogue_regenerate");
            buttonOK.Content = GUIStrings.GetGUIString("form_okbutton");
            buttonCancel.Content = GUIStrings.GetGUIString("form_cancelbutton");

            // load settings; when replacing placed elements the product group is that of the elements
            bool replace = catalogusSettings.catalogusMode == CatalogusMode.CatalogusReplace;
            checkBoxInsert.IsChecked = catalogusSettings.placeByInsert;
            checkBoxInsert.Visibility = replace ? Visibility.Collapsed : Visibility.Visible;
            checkBoxRegenerate.IsChecked = catalogusSettings.regenerateFamily;
            comboBoxProductGroup.IsEnabled = !replace;
            string productGroup = catalogusSettings.selectedProductGroup;
            var productGroups = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("fitting", GUIStrings.GetGUIString("connections")),
                new KeyValuePair<string, string>("valve", GUIStrings.GetGUIString("valves")),
            };
            comboBoxProductGroup.ItemsSource = productGroups;
            // FindIndex gives -1 when the stored group is neither key, so nothing is selected and
            // no item groups load until the user chooses one.
            comboBoxProductGroup.SelectedIndex = productGroups.FindIndex(p => p.Key == productGroup);
        }

        private void comboBoxProductGroup_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (comboBoxProductGroup.SelectedItem == null)
            {
                return;
            }
            string productGroup = ((KeyValuePair<string, string>)comboBoxProductGroup.SelectedItem).Key;
            List<Row> rows = GetItemGroupRows(productGroup);
            comboBoxItemGroup.ItemsSource = rows;

            // preselect the group of the preselected element, else the first of the current brand serie
            int index = rows.FindIndex(r => ("ig:" + r.Code + ":main").Equals(catalogusSettings.selectedItemGroupObjectID, StringComparison.InvariantCultureIgnoreCase));
            // The stored object ID has the form "ig:<code>:main" and is matched without case. When
            // no row fits, the first row of the stored brand series is taken, and failing both,
            // row 0 if there is one.
            if (index < 0)
            {
                index = rows.FindIndex(r => r.BrandserieKey.Equals(catalogusSettings.BrandserieKey, StringComparison.InvariantCultureIgnoreCase));
            }
            // An empty list keeps index -1, so nothing is selected and UpdateItems disables OK.
            comboBoxItemGroup.SelectedIndex = (index < 0 && rows.Count > 0) ? 0 : index;
            UpdateItems();
        }

        private void comboBoxItemGroup_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateItems();
        }

        /// <summary>The catalogue item groups of the visible, non-generic brand series whose template belongs to the product group.</summary>
        private List<Row> GetItemGroupRows(string productGroup)
        {
            var rows = new List<Row>();
            // Without a live Algolia connection the list stays empty, since every row needs an
            // item group looked up there.
            if (AlgoliaDataConnect.AlgoliaDb == null || !AlgoliaDataConnect.AlgoliaDb.ConnectedToAlgolia)
            {
                return rows;
            }
            foreach (var brandSerie in RALRETIAClassItemGroups.RALRETIA_ClassItemGroupsPipingSystem)
            {
                if (RALRETIAClassBrandSeries.BrandSerieIsGeneric(brandSerie.Key) || !RALRETIAClassBrandSeries.GetBrandSerieVisible(brandSerie.Key))
                {
                    continue;
                }
                foreach (var template in brandSerie.Value)
                {
                    if (!RALRETIAClassTemplate.TestTemplateProductGroup(template.Key, productGroup)
                        || (catalogusSettings.onlyCompatibleTemplates && !catalogusSettings.compatibleTemplates.Contains(template.Key)))
                    {
                        continue;
                    }
                    foreach (var routingGroup in template.Value.RoutingGroups)
                    {
                        if (!routingGroup.ItemCollection.Contains("catalogue"))
                        {
                            continue;
                        }
                        foreach (string code in routingGroup.ItemGroups)
                        {
                            AlgoliaClassItemGroup itemGroup = AlgoliaDataConnect.AlgoliaDb.GetAlgoliaItemGroup("ig:" + code + ":main");
                            // A code gets one row even when several templates or brand series list
                            // it, compared without case; the first series and template reached own
                            // the row, and codes with no item group found are dropped.
                            if (itemGroup != null && !rows.Any(r => r.Code.Equals(code, StringComparison.InvariantCultureIgnoreCase)))
                            {
                                rows.Add(NewRow(itemGroup, code, template.Key, brandSerie.Key));
                            }
                        }
                    }
                }
            }
            // Rows of the project's brand series come first and are then ordered by text; e.g. a
            // project row "Z - Tee (T1)" sorts before a non-project row "A - Bend (B1)".
            return rows.OrderBy(r => projectBrandseries.Contains(r.BrandserieKey) ? 0 : 1).ThenBy(r => r.Text).ToList();
        }

        private static Row NewRow(AlgoliaClassItemGroup itemGroup, string code, string templateKey, string brandSerieKey)
        {
            // E.g. series description "Copper", label "Elbow 90" and code "EL90" give "Copper -
            // Elbow 90 (EL90)"; a null label gives "Copper -  (EL90)".
            string text = RALRETIAClassBrandSeries.GetBrandSerieLangDesc(brandSerieKey) + " - " + (itemGroup.label ?? "") + " (" + code + ")";
            // A null template key becomes "", so ButtonOK_Click never writes null into
            // filterTemplateKey.
            return new Row { Text = text, Code = code, TemplateKey = templateKey ?? "", BrandserieKey = brandSerieKey, ItemGroup = itemGroup };
        }

        /// <summary>The items (sizes) of the chosen group; the choice is shown only when there are several.</summary>
        private void UpdateItems()
        {
            var items = new List<Row>();
            if (comboBoxItemGroup.SelectedItem is Row row)
            {
                // Every item-group row comes from NewRow with a non-null item group, so
                // row.ItemGroup is set; a null result or a null items list leaves no items.
                AlgoliaClassItemGroupMainA mainA = AlgoliaDataConnect.AlgoliaDb.LoadItemGroupMainA(row.ItemGroup.distinctID);
                if (mainA?.items != null)
                {
                    // Items without a code are dropped; the text is the code, three spaces and the
                    // size, e.g. "EL90-22   22 mm".
                    items = mainA.items.Where(i => !string.IsNullOrEmpty(i.code))
                        .Select(i => new Row { Text = i.code + "   " + (i.size ?? ""), Code = i.code }).ToList();
                }
            }
            comboBoxItem.ItemsSource = items;
            // Only the first stored item is preselected. When it is not in the list the first item
            // is taken, and an empty list leaves -1.
            string selectedItem = catalogusSettings.selectedItemGroupItems?.FirstOrDefault() ?? "";
            int index = items.FindIndex(i => i.Code.Equals(selectedItem, StringComparison.InvariantCultureIgnoreCase));
            comboBoxItem.SelectedIndex = (index < 0 && items.Count > 0) ? 0 : index;
            // With a single item there is nothing to choose, so its row is hidden, but that item
            // stays selected and is saved on OK.
            stackpanelItem.Visibility = items.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            // OK depends only on an item group; a missing item is saved as an empty list.
            buttonOK.IsEnabled = comboBoxItemGroup.SelectedItem != null;
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            // Both casts need a selection; UpdateItems enables OK only while an item group is
            // selected, and that list is filled only after a product group is chosen.
            string productGroup = ((KeyValuePair<string, string>)comboBoxProductGroup.SelectedItem).Key;
            Row row = (Row)comboBoxItemGroup.SelectedItem;
            Row item = comboBoxItem.SelectedItem as Row;

            CatalogusSettings target = catalogusSettings;
            // Outside replace mode, when the chosen product group does not match the settings
            // object the form was opened with, the choice goes to the other global object. The
            // mode is copied so that object carries the same mode.
            if (catalogusSettings.catalogusMode != CatalogusMode.CatalogusReplace)
            {
                // the commands read the valve settings for a valve, the fitting settings otherwise
                if (productGroup == "valve" && ReferenceEquals(catalogusSettings, GlobalClass.MyGlobals.MyCatalogusSettingsFittings))
                {
                    target = GlobalClass.MyGlobals.MyCatalogusSettingsValve;
                }
                else if (productGroup != "valve" && ReferenceEquals(catalogusSettings, GlobalClass.MyGlobals.MyCatalogusSettingsValve))
                {
                    target = GlobalClass.MyGlobals.MyCatalogusSettingsFittings;
                }
                target.catalogusMode = catalogusSettings.catalogusMode;
                target.placeByInsert = checkBoxInsert.IsChecked == true;
                target.filterTemplateKey = row.TemplateKey;
            }
            // in replace mode filterTemplateKey stays that of the selected elements: EditDiameter compares it with theirs

            target.regenerateFamily = checkBoxRegenerate.IsChecked == true;
            target.selectedProductGroup = productGroup;
            target.BrandserieKey = row.BrandserieKey;
            target.selectedFilterBrandserie = target.SelectedBrandserie;
            // Stored in the same "ig:<code>:main" form that the item-group preselection compares
            // against, so reopening the form selects this group again.
            target.selectedItemGroupObjectID = "ig:" + row.Code + ":main";
            target.selectedItemGroupItems = item != null ? new List<string> { item.Code } : new List<string>();
            ProductGroup = productGroup;
            DialogResult = true;
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
