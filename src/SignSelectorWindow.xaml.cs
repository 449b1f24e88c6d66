using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;

namespace CadDash
{
    /// <summary>
    /// Modal picker over the sign library, limited to the given categories.
    /// </summary>
    public partial class SignSelectorWindow : Window, INotifyPropertyChanged
    {
        public ObservableCollection<SignItems.SubCategory> Categories { get; set; }

        private SignItems.SubCategory _selectedCategory;
        public SignItems.SubCategory SelectedCategory
        {
            get { return _selectedCategory; }
            set { _selectedCategory = value; OnPropertyChanged("SelectedCategory"); }
        }

        private SignItems.SignItem _selectedSignItem;
        public event PropertyChangedEventHandler PropertyChanged;
        public SignItems.SignItem SelectedSignItem
        {
            get { return _selectedSignItem; }
            set
            {
                _selectedSignItem = value;
                OnPropertyChanged("SelectedSignItem");
                // Picking an entry keeps it and ends the dialog with a true result, as in
                // RoadLineSelectorWindow. Switching category clears the list selection, which must
                // not close the window.
                if (value != null)
                    this.DialogResult = true;
            }
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public SignSelectorWindow(List<Constants.SignCategoryName> categoriesFilter, List<Constants.SignCategoryName> excludingCategoriesFilter)
        {
            UiUtilities.WithPluginCulture(() => InitializeComponent());

            Categories = new ObservableCollection<SignItems.SubCategory>(SignItems.GetSignCategories(categoriesFilter, excludingCategoriesFilter));
            if (Categories.Count > 0)
                SelectedCategory = Categories[0];
            this.DataContext = this;
        }
    }
}
