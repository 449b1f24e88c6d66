/*
 * Shows a WPF dialog listing the road line items read from the line type file path in the plugin
 * settings, and closes it as soon as one is picked. The window is its own binding source, so a
 * selection sets SelectedRoadLineItem, which raises the change notice and then sets DialogResult.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using static CadDash.RoadLineItems;

namespace CadDash
{
    /// <summary>
    /// Interaction logic for RoadLineSelectorWindow.xaml
    /// </summary>
    public partial class RoadLineSelectorWindow : Window, INotifyPropertyChanged
    {
        public ObservableCollection<RoadLineItem> RoadLineItems { get; set; }

        private RoadLineItem _selectedRoadLineItem;
        public event PropertyChangedEventHandler PropertyChanged;
        public RoadLineItem SelectedRoadLineItem
        {
            get
            {
                return _selectedRoadLineItem;
            }
            set
            {
                _selectedRoadLineItem = value;
                OnPropertyChanged("SelectedRoadLineItem");
                // Setting DialogResult closes the window, which only works when it was opened with
                // ShowDialog.
                this.DialogResult = true;
            }
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        
        public RoadLineSelectorWindow()
        {
            //Autocad Windows have its own shitty culture.Current.
            UiUtilities.WithPluginCulture(() =>
            {
                InitializeComponent();
            });

            this.RoadLineItems = new ObservableCollection<RoadLineItem>(CadDash.RoadLineItems.GetRoadLineItems(CadDash.Properties.Settings.Default.LineTypeFilePath));
            // RoadLineItems raises no change notice, so it is filled before DataContext is set for
            // bindings to see it.
            this.DataContext = this;

            var width = SystemParameters.PrimaryScreenWidth;
            var height = SystemParameters.PrimaryScreenHeight;


            // Scales the XAML size against a 2560x1440 screen: at 1920x1080 both factors are 0.75,
            // so an 800-wide window becomes 600.
            var resizeX = width / 2560;
            var resizeY = height / 1440;

            this.Width *= resizeX;
            this.Height *= resizeY;

        }

    }
}
