using System.Windows;
using System.Windows.Controls;

namespace CadDash
{
    /// <summary>
    /// The palette's content: one button per category, and the chosen category's GUI below them.
    /// Each click builds the GUI anew, so it reads the current settings and sign library.
    /// </summary>
    public partial class MainGUI : UserControl
    {
        public MainGUI()
        {
            UiUtilities.WithPluginCulture(() => InitializeComponent());
            CategoryGUIContent.Content = new SignSelectorGUI();
        }

        private void SignsButton_Click(object sender, RoutedEventArgs e)
        {
            CategoryGUIContent.Content = new SignSelectorGUI();
        }

        private void RoadMarkingsButton_Click(object sender, RoutedEventArgs e)
        {
            CategoryGUIContent.Content = new RoadMarkingsGUI();
        }

        private void HatchesButton_Click(object sender, RoutedEventArgs e)
        {
            CategoryGUIContent.Content = new HatchesGUI();
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            CategoryGUIContent.Content = new SettingsGUI();
        }
    }
}
