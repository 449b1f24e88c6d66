using System;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using CadDash.Properties;

namespace CadDash
{
    internal static class UpdateChecker
    {
        /// <summary>
        /// Reads the latest version (plain text) from the relay and writes one command-line message
        /// when it is newer than this plug-in. Any failure is silent.
        /// </summary>
        public static async Task CheckForUpdatesAsync()
        {
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                {
                    string text = await http.GetStringAsync(Settings.Default.RelayUrl + "latest-version");
                    Version current = Assembly.GetExecutingAssembly().GetName().Version;
                    if (Version.TryParse(text.Trim(), out Version latest) && latest > current)
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                            $"\nCadDash {latest} is available (installed: {current.ToString(3)}).\n");
                }
            }
            catch
            {
            }
        }
    }
}
