/*
 * Checks the licence gateway's paths. Activation is tried with a blank key, against the relay on a
 * free local port, and with the relay gone. An ended trial is produced by backdating the stored
 * trial start. A new LicenseManager is checked for validation and deactivation.
 * Settings.Default.RelayUrl and the stored trial start are shared with every other test, so each
 * test that changes them restores them in a finally block.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using CadDash.Licensing;
using CadDash.Properties;
using LicenseRelay;
using Xunit;

namespace CadDash.Tests
{
    public class LicenceTests
    {
        /// <summary>
        /// Every test starts with the plug-in loaded and a new drawing, the same as in the other
        /// test classes.
        /// </summary>
        public LicenceTests()
        {
            Cad.Load();
            Cad.NewDrawing();
        }

        /// <summary>
        /// Port 0 lets the operating system choose a free loopback port; the listener is stopped at
        /// once so the relay can bind that port.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public async Task ActivationIsRefusedForAnEmptyKeyByTheRelayAndWithoutOne()
        {
            string relayUrl = Settings.Default.RelayUrl;
            int port = FreePort();
            Settings.Default.RelayUrl = $"http://localhost:{port}/";
            try
            {
                // No relay is running yet, and the reply is not the connection error, so a
                // whitespace-only key is refused before any request is made.
                Assert.Equal((false, "Please enter a license key."), await LicenseGateway.ActivateAsync("  "));
                using (RelayServer.Start(port, "1.0.0"))
                {
                    // The relay answers any key with 404, and the gateway passes on its "was not
                    // found" message.
                    var (success, error) = await LicenseGateway.ActivateAsync("CD-1234");
                    Assert.False(success);
                    Assert.Contains("was not found", error);
                }
                // Once the relay is disposed, the same key gives the connection error instead.
                Assert.Equal((false, "Could not reach the license server. Check your internet connection."), await LicenseGateway.ActivateAsync("CD-1234"));
                // Failed activations store no key and leave the trial running.
                Assert.Null(LicenseGateway.ActiveLicenseKey);
                Assert.Equal(LicenseStatus.TrialActive, LicenseGateway.CurrentStatus);
            }
            finally
            {
                Settings.Default.RelayUrl = relayUrl;
            }
        }

        [Fact]
        public async Task AnEndedTrialRefusesTheDrawingCommands()
        {
            // A trial start 15 days back is past the 14-day trial.
            SecureStore.Save("trial_start_utc", DateTime.UtcNow.AddDays(-15).ToString("o", CultureInfo.InvariantCulture));
            try
            {
                // RefreshAsync recomputes CurrentStatus from the stored start.
                await LicenseGateway.RefreshAsync();
                string handle = Cad.AddPolyline(null, 0, 0, 10, 0);

                string output = Cad.Run(handle + "\n2\nYes\n", HatchCommands.HatchFromPolyline);

                Assert.Equal(LicenseStatus.TrialExpired, LicenseGateway.CurrentStatus);
                Assert.Contains("This command requires a valid license or active trial.", output);
                // The refused command adds nothing, so only the source polyline is in model space.
                Assert.Single(Cad.ModelSpace<Autodesk.AutoCAD.DatabaseServices.Entity>());
            }
            finally
            {
                // The start is reset to now and refreshed, so later tests find an active trial.
                SecureStore.Save("trial_start_utc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                await LicenseGateway.RefreshAsync();
            }
        }

        [Fact]
        public async Task WithNothingStoredValidationSaysNotActivatedAndDeactivationSucceeds()
        {
            // Expects NotActivated from a new manager, and a deactivation that succeeds with no
            // error message.
            var manager = new LicenseManager();

            Assert.Equal(LicenseStatus.NotActivated, await manager.ValidateAsync());
            Assert.Equal((true, (string)null), await manager.DeactivateAsync());
        }
    }
}
