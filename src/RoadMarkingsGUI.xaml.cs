/*
 * A WPF panel that loads road line items from the line type file path in the settings and acts as
 * its own binding source. It shows the items and tracks one selected item, which defaults to the
 * first entry. Two buttons copy the selected item's name and a GUI flag into CommandContext, then
 * queue a command on the active document. The third button queues its command without touching
 * CommandContext.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Controls;
using static CadDash.RoadLineItems;

namespace CadDash
{
    /// <summary>
    /// Interaction logic for RoadMarkingsGUI.xaml
    /// </summary>
    public partial class RoadMarkingsGUI : UserControl, INotifyPropertyChanged
    {

        // tag::code[]
        public ObservableCollection<RoadLineItem> RoadLineItems { get; set; }

        /// <summary>
        /// Read directly by the click handlers. It stays null when no items load, so those handlers
        /// then do nothing.
        /// </summary>
        private RoadLineItem _selectedRoadLineItem;
        public RoadLineItem SelectedRoadLineItem
        {
            get { return _selectedRoadLineItem; }
            set
            {
                _selectedRoadLineItem = value;
                // Raising the change here lets the binding show selections set in code, such as
                // the default chosen in the constructor.
                OnPropertyChanged("SelectedRoadLineItem");
            }
        }

        public RoadMarkingsGUI()
        {
            UiUtilities.WithPluginCulture(() => InitializeComponent());

            string lineTypeFilePath = Properties.Settings.Default.LineTypeFilePath;
            RoadLineItems = new ObservableCollection<RoadLineItem>(CadDash.RoadLineItems.GetRoadLineItems(lineTypeFilePath));
            // RoadLineItems raises no change notification, so the DataContext is set after the
            // collection is filled so bindings see the loaded items.
            this.DataContext = this;

            // With an empty list, the selection stays null and only the annotate button still
            // queues a command.
            if (RoadLineItems.Count == 0)
            {
                Active.WriteMessage("\nNo road line items found (Root folder missing?)");
                return;
            } else
            {
                SelectedRoadLineItem = RoadLineItems[0];
            }

        }
        // end::code[]

        private void ConvertLineButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_selectedRoadLineItem != null)
            {
                // The name and flag are stored before the command string is queued, so both are
                // already set when the command runs.
                CommandContext.SelectedLineType = _selectedRoadLineItem.Name;
                CommandContext.RunFromGui = true;
                // The trailing space ends the command name, as Enter would.
                Active.Document.SendStringToExecute("CD_ConvertToRoadMarking ", true, false, false);
            }
        }

        private void AddOffsetLineButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_selectedRoadLineItem != null)
            {
                CommandContext.SelectedLineType = _selectedRoadLineItem.Name;
                CommandContext.RunFromGui = true;
                Active.Document.SendStringToExecute("CD_AddOffsetLine ", true, false, false);
            }
        }

        private void AnnotatePolylineButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Active.Document.SendStringToExecute("CD_AnnotatePolyline ", true, false, false);
        }

        // tag::code[]
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string name)
        {
            // The null-conditional call skips raising when no handler is subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        // end::code[]
    }
}
