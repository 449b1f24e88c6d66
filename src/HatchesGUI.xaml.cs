/*
 * A WPF panel with one button that queues the CD_HatchFromPolyline command on the active document;
 * its XAML is loaded under the plugin culture.
 */
using System.Windows;
using System.Windows.Controls;

namespace CadDash
{
	public partial class HatchesGUI : UserControl
	{
		public HatchesGUI()
		{
			UiUtilities.WithPluginCulture(delegate
			{
				InitializeComponent();
			});
		}

		private void HatchFromPolylineButton_Click(object sender, RoutedEventArgs e)
		{
			Active.Document.SendStringToExecute("CD_HatchFromPolyline ", true, wrapUpInactiveDoc: false, echoCommand: false);
		}
	}
}
