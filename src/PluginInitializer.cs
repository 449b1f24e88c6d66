/*
 * Runs when the plugin loads. It replaces missing or invalid paths in the saved settings with
 * defaults under the assembly folder and sets the language to et-EE if it is empty. It then starts
 * the license check and the update check without awaiting them, and saves the settings. The
 * license check reports the trial state on the active document's command line. When the status
 * means the plugin cannot be used, it also opens the modal license dialog.
 */
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using CadDash.Licensing;
using CadDash.Properties;

namespace CadDash
{
	public class PluginInitializer : IExtensionApplication
	{
		public void Initialize()
		{
			// A path is reset when it is empty or no longer exists on disk, so a moved install
			// recovers on the next load.
			if (Settings.Default.StreetSignFilePath == "" || !Directory.Exists(Settings.Default.StreetSignFilePath))
			{
				Settings.Default.StreetSignFilePath = Path.Combine(GetBundleFolder(), "EESTI");
			}
			if (Settings.Default.LineTypeFilePath == "" || !File.Exists(Settings.Default.LineTypeFilePath))
			{
				Settings.Default.LineTypeFilePath = Path.Combine(GetBundleFolder(), "EESTI", "jooned.lin");
			}
			if (Settings.Default.LineWidthFilePath == "" || !File.Exists(Settings.Default.LineWidthFilePath))
			{
				Settings.Default.LineWidthFilePath = Path.Combine(GetBundleFolder(), "EESTI", "jooned_paksused.txt");
			}
			if (Settings.Default.SelectedLanguageCultureName == "")
			{
				Settings.Default.SelectedLanguageCultureName = "et-EE";
			}
			// The task is not awaited, so Initialize goes on to the update check and to Save as
			// soon as the license check first yields.
			InitializeLicenseCheckAsync();
			UpdateChecker.CheckForUpdatesAsync();
			Settings.Default.Save();
		}

		private static string GetBundleFolder()
		{
			return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
		}

		private async Task InitializeLicenseCheckAsync()
		{
			try
			{
				await LicenseGateway.RefreshAsync();
			}
			catch (Autodesk.AutoCAD.Runtime.Exception ex)
			{
				// Only AutoCAD runtime exceptions are caught. The message is written only if a
				// document is active.
				Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nCadDash: license check failed to run (" + ex.Message + ").\n");
				return;
			}
			Editor editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
			// TrialActive prints the days left. Each of the four unusable statuses prints a notice
			// and opens the dialog. Any other status prints nothing.
			switch (LicenseGateway.CurrentStatus)
			{
			case LicenseStatus.TrialActive:
				editor?.WriteMessage($"\nCadDash trial: {LicenseGateway.TrialDaysRemaining} day(s) remaining. Run CD_License to activate a purchased key.\n");
				break;
			case LicenseStatus.TrialExpired:
			case LicenseStatus.Invalid:
			case LicenseStatus.Expired:
			case LicenseStatus.NotActivated:
				editor?.WriteMessage("\nCadDash: trial period has ended. Run CD_License to activate.\n");
				ShowLicenseDialog();
				break;
			}
		}

		/// <summary>
		/// Used both at startup and by CD_License; the dialog is disposed after it closes.
		/// </summary>
		internal static void ShowLicenseDialog()
		{
			using LicenseDialog dialog = new LicenseDialog();
			Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dialog);
		}

		public void Terminate()
		{
		}
	}
}
