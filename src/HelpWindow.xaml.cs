/*
 * A help window that lists three fixed topics and shows each topic's Markdown file in a viewer. It
 * uses the plugin's UI culture to pick the file and falls back to en-US. Choosing a topic in the
 * list calls NavigateToPage, and NavigateToPage also sets the list selection. The equality check
 * stops that nested call from setting the selection again. The constructor must build the page
 * list before navigating, because NavigateToPage searches it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using CadDash.Properties;

namespace CadDash
{
	public partial class HelpWindow : Window
	{
		public class HelpPageItem
		{
			public string Id { get; set; }

			public string TitleResourceKey { get; set; }

			public string Title
			{
				get
				{
					// The title is looked up on every read, using the culture stored in settings
					// rather than the thread's culture.
					return rm.GetString(TitleResourceKey, new CultureInfo(Settings.Default.SelectedLanguageCultureName));
				}
			}
		}

		private static ResourceManager rm = new ResourceManager(typeof(CadDash.Resources.Resources));

		private List<HelpPageItem> _pages;

		public HelpWindow()
		{
			UiUtilities.WithPluginCulture(delegate
			{
				InitializeComponent();
			});
			LoadHelpStructure();
			NavigateToPage("contents");
		}

		private void LoadHelpStructure()
		{
			_pages = new List<HelpPageItem>
			{
				new HelpPageItem
				{
					Id = "placing-signs",
					TitleResourceKey = "HelpTitlePlacingSigns"
				},
				new HelpPageItem
				{
					Id = "creating-custom-signs",
					TitleResourceKey = "HelpTitleCreatingCustomSigns"
				},
				new HelpPageItem
				{
					Id = "sign-report",
					TitleResourceKey = "HelpTitleSignReport"
				}
			};
			TopicsListBox.ItemsSource = _pages;
		}

		public void NavigateToPage(string pageId)
		{
			// Ids match case-insensitively. "contents" is not in the list, so its lookup gives
			// null; that clears the list selection, and contents.md is still loaded.
			HelpPageItem helpPageItem = _pages.Find((HelpPageItem p) => p.Id.Equals(pageId, StringComparison.OrdinalIgnoreCase));
			if (pageId != "contents" && helpPageItem == null)
			{
				return;
			}
			if (TopicsListBox.SelectedItem != helpPageItem)
			{
				TopicsListBox.SelectedItem = helpPageItem;
			}
			string cultureName = "en-US";
			UiUtilities.WithPluginCulture(delegate
			{
				cultureName = CultureInfo.CurrentUICulture.Name;
			});
			string directoryName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			// For example, <assembly folder>/HelpFiles/et-EE/placing-signs.md; when that file is
			// missing, the en-US copy is tried.
			string path = Path.Combine(directoryName, "HelpFiles", cultureName, pageId + ".md");
			if (!File.Exists(path))
			{
				path = Path.Combine(directoryName, "HelpFiles", "en-US", pageId + ".md");
			}
			if (File.Exists(path))
			{
				MarkdownViewer.Markdown = File.ReadAllText(path);
			}
			else
			{
				// If neither file exists, the viewer shows an error heading that names the page id
				// instead of throwing.
				MarkdownViewer.Markdown = "# Error\nCould not find help file for: `" + pageId + "`";
			}
		}

		private void TopicsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (TopicsListBox.SelectedItem is HelpPageItem helpPageItem)
			{
				NavigateToPage(helpPageItem.Id);
			}
		}
	}
}
