using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using CalvoMex.Data;

namespace CalvoMex.WPF
{
    /// <summary>
    /// One check box of the product series list in the settings window: checked = the product series is shown.
    /// </summary>
    public class ProductSeriesItem : INotifyPropertyChanged
    {
        private bool isSelected;

        /// <summary>Key of productseries_&lt;Assortment&gt;.json; null for the "select all" entry.</summary>
        public string Key { get; set; }

        public string Title { get; set; }

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                // Raises PropertyChanged only on a real change, so when select-all sets every
                // entry, only the entries that flip notify.
                if (isSelected != value)
                {
                    isSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// DataContext of FormWPFSettings: the product series the user can hide from the catalogue.
    /// </summary>
    public class MyViewModel : INotifyPropertyChanged
    {
        private ObservableCollection<ProductSeriesItem> productSeriesItemsCollections = new ObservableCollection<ProductSeriesItem>();

        public ObservableCollection<ProductSeriesItem> ProductSeriesItemsCollections
        {
            get { return productSeriesItemsCollections; }
            set
            {
                productSeriesItemsCollections = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProductSeriesItemsCollections)));
            }
        }

        /// <summary>Keys of the product series whose check box is cleared.</summary>
        public List<string> HideProductSeries
        {
            // Leaves out the select-all entry (Key null) and returns a new list on each read, so
            // changing that list does not touch the check boxes.
            get { return ProductSeriesItemsCollections.Where(i => i.Key != null && !i.IsSelected).Select(i => i.Key).ToList(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Fills the list with the product series of the assortment; those in hideProductSeries are unchecked.</summary>
        public void Init(List<string> hideProductSeries, string assortment)
        {
            List<string> hidden = hideProductSeries ?? new List<string>();
            var items = new ObservableCollection<ProductSeriesItem>();
            // Select-all starts checked only when nothing is hidden; a null list counts as empty.
            items.Add(new ProductSeriesItem { Key = null, Title = GUIStrings.GetGUIString("forms_brandseriesselectall"), IsSelected = hidden.Count == 0 });
            foreach (KeyValuePair<string, string> productSerie in RALRETIAClassBrandSeries.GetAllProductSeries(assortment))
            {
                items.Add(new ProductSeriesItem { Key = productSerie.Key, Title = productSerie.Value, IsSelected = !hidden.Contains(productSerie.Key) });
            }
            // Replaces the list, so earlier checks are lost. Keys in hideProductSeries that the
            // assortment does not list are gone from HideProductSeries afterwards.
            ProductSeriesItemsCollections = items;
        }
    }
}
