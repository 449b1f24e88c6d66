using System.Windows;
using System.Windows.Controls;
using CadDash.Properties;

namespace CadDash
{
    /// <summary>
    /// Edits the user settings in place through bindings; they are written to disk only on Save.
    /// </summary>
    public partial class SettingsGUI : UserControl
    {
        public SettingsGUI()
        {
            UiUtilities.WithPluginCulture(() => InitializeComponent());
            DataContext = Settings.Default;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Settings.Default.Save();
            // The palette is rebuilt so the sign library, line types and language take effect.
            CadDashPaletteSet.ResetPaletteSetGUI();
        }
    }
}
