using System;
using System.Threading.Tasks;

namespace CadDash.Licensing
{
    /// <summary>
    /// Single source of truth for "is this CadDash install allowed to use
    /// the addin right now?". Combines the trial window with any stored
    /// license key.
    /// </summary>
    public static class LicenseGateway
    {
        /// <summary>
        /// Both managers are process-wide, so every caller shares one cache and one status.
        /// </summary>
        private static readonly LicenseManager Licenses = new LicenseManager();
        private static readonly TrialManager Trial = new TrialManager();

        /// <summary>
        /// The status stays Unknown until the first RefreshAsync, and IsUsable is false until then.
        /// </summary>
        public static LicenseStatus CurrentStatus { get; private set; } = LicenseStatus.Unknown;

        public static int TrialDaysRemaining { get; private set; }

        /// <summary>
        /// UTC expiry of the currently stored license key, if any. Null for
        /// trial-only installs or before the license has been validated.
        /// </summary>
        public static DateTime? LicenseExpiresAtUtc => Licenses.LastKnownExpiresAtUtc;

        /// <summary>
        /// The raw, currently stored license key, or null if no key is
        /// stored. Only exposed so the UI can confirm to the admin exactly
        /// which key the system believes is active, for troubleshooting.
        /// </summary>
        public static string ActiveLicenseKey => Licenses.ActiveLicenseKey;

        /// <summary>
        /// True when the license is valid or the trial is still active.
        /// </summary>
        public static bool IsUsable => CurrentStatus == LicenseStatus.Valid || CurrentStatus == LicenseStatus.TrialActive;

        public static async Task RefreshAsync()
        {
            if (Licenses.HasStoredLicense)
            {
                // A stored license takes precedence and the trial is not consulted, so
                // TrialDaysRemaining keeps its last value.
                CurrentStatus = await Licenses.ValidateAsync().ConfigureAwait(false);
            }
            else
            {
                // With no stored license, the first refresh also starts the trial.
                var status = await Trial.EnsureStartedAndGetStatusAsync().ConfigureAwait(false);
                TrialDaysRemaining = status.DaysRemaining;
                CurrentStatus = status.Expired ? LicenseStatus.TrialExpired : LicenseStatus.TrialActive;
            }

            if (CurrentStatus == LicenseStatus.Valid)
            {
                // This is not awaited, so RefreshAsync can complete before the asset fix finishes.
                // It is started on every refresh that yields Valid.
                DwgAssetGate.FixAllAsync(CadDash.Properties.Settings.Default.StreetSignFilePath);
            }
        }

        /// <summary>
        /// Activates the given license key on this machine.
        /// </summary>
        public static Task<(bool Success, string ErrorMessage)> ActivateAsync(string key)
            => Licenses.ActivateAsync(key);

        public static Task<(bool Success, string ErrorMessage)> DeactivateAsync()
            => Licenses.DeactivateAsync();
    }
}
