/*
 * A WPF user control lets the user pick a sign item from categories and hands it to CAD commands.
 * The constructor loads the categories, binds the control to itself and preselects the first
 * category and its first item. The property setters raise PropertyChanged so bound controls follow
 * the selection. The button handlers store the selected item and a GUI flag in CommandContext,
 * then queue a command string on the active document; for inserts, RunInsertSignCommand chooses
 * that command from the item's category.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace CadDash
{
    public partial class SignSelectorGUI : UserControl, INotifyPropertyChanged
    {
        public ObservableCollection<SignItems.SubCategory> Categories { get; set; }

        SignItems.SubCategory _selectedCategory;
        public SignItems.SubCategory SelectedCategory
        {
            get { return _selectedCategory; }
            set { _selectedCategory = value; OnPropertyChanged("SelectedCategory"); }
        }

        SignItems.SignItem _selectedSign;
        public SignItems.SignItem SelectedSign
        {
            get { return _selectedSign; }
            set { _selectedSign = value; OnPropertyChanged("SelectedSign"); }
        }

        bool _isStandaloneSign;
        public bool IsStandaloneSign
        {
            get { return _isStandaloneSign; }
            set { _isStandaloneSign = value; OnPropertyChanged("IsStandaloneSign"); }
        }

        /// <summary>
        /// Initialize a new instance of the SignSelectorGUI class.
        /// </summary>
        public SignSelectorGUI()
        {
            UiUtilities.WithPluginCulture(() => { InitializeComponent(); });

            // Categories has no change notification of its own, so it is filled before DataContext
            // is set, and the bindings see the loaded list on their first read.
            Categories = new ObservableCollection<SignItems.SubCategory>(SignItems.GetSignCategories(null, null));
            DataContext = this;

            // With no categories, both selections stay null, and the insert and add handlers
            // return early.
            if (Categories.Count == 0)
            {
                Active.WriteMessage("\nNo signs found (Root folder missing?)");
                return;
            }

            SelectedCategory = Categories[0];
            // This needs the first category to hold at least one item, or the index throws.
            SelectedSign = Categories[0].Items[0];
        }

        /// <summary>
        /// Changes Commandcontext to the selected values and then
        /// runs the Insert Sign Command
        /// </summary>
        private void InsertSignButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedSign == null)
            {
                return;
            }

            // The queued command string carries no arguments, so the chosen item and the
            // RunFromGui flag go through the shared CommandContext.
            CommandContext.SelectedSignItem = _selectedSign;
            CommandContext.RunFromGui = true;

            RunInsertSignCommand();
        }

        private void AddSignButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedSign == null)
            {
                return;
            }

            CommandContext.SelectedSignItem = _selectedSign;
            CommandContext.RunFromGui = true;

            // The trailing space ends the command as Enter would. The flags ask AutoCAD to
            // activate the document, not wrap up an inactive one, and not echo the command.
            Active.Document.SendStringToExecute("CD_AddSign ", true, false, false);
        }

        private void GenerateSignReportButton_Click(object sender, RoutedEventArgs e)
        {
            // The report command does not use the selection, so there is no null guard and no
            // CommandContext update.
            Active.Document.SendStringToExecute("CD_GenerateSignReport ", true, false, false);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged(string name)
        {
            // PropertyChanged is null until a binding subscribes.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Sends a command to the Document based off the selected item's
        /// Category. This method allows the program to distinguish what
        /// command should be run based off of it's folder. 
        /// </summary>
        private void RunInsertSignCommand()
        {
            // For the two sign categories, IsStandaloneSign decides between inserting the sign
            // alone and inserting it with a post.
            if (_selectedSign.Category == Constants.SignCategoryName.Signs
                || _selectedSign.Category == Constants.SignCategoryName.Signs_Editable)
            {
                if (_isStandaloneSign)
                {
                    Active.Document.SendStringToExecute("CD_InsertSign ", true, false, false);
                }
                else
                {
                    Active.Document.SendStringToExecute("CD_SignPostAndSign ", true, false, false);
                }

                return;
            }

            if (_selectedSign.Category == Constants.SignCategoryName.Sign_Elements
                || _selectedSign.Category == Constants.SignCategoryName.Sign_Elements_Editable
                || _selectedSign.Category == Constants.SignCategoryName.Sign_Elements_Text)
            {
                Active.Document.SendStringToExecute("CD_InsertSignElement ", true, false, false);

                return;
            }

            if (_selectedSign.Category == Constants.SignCategoryName.Road_Markings
                || _selectedSign.Category == Constants.SignCategoryName.Road_Markings_Editable)
            {
                Active.Document.SendStringToExecute("CD_InsertRoadMarking ", true, false, false);

                return;
            }

            // If the category matches none of the four groups, no command is sent, although the
            // caller has already set CommandContext.
            if (_selectedSign.Category == Constants.SignCategoryName.Marker_Posts
                || _selectedSign.Category == Constants.SignCategoryName.Marker_Posts_Editable)
            {
                Active.Document.SendStringToExecute("CD_InsertMarkerPost ", true, false, false);

                return;
            }
        }
    }

}
