using CadDash.Licensing.Models;
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace CadDash.Licensing
{
    public class LicenseManager
    {
        private const string KeyStoreKey = "license_key";
        private const string InstanceStoreKey = "license_instance_id";
        private const string ValidationCacheKey = "license_validation_cache_v1";
        private const int OfflineGraceDays = 7;

        private readonly RelayApiClient _client = new RelayApiClient();

        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        /// <summary>
        /// Both the key and the instance ID are required. Either one alone counts as no stored
        /// license.
        /// </summary>
        public bool HasStoredLicense =>
            SecureStore.Load(KeyStoreKey) != null && SecureStore.Load(InstanceStoreKey) != null;

        /// <summary>
        /// The raw, currently stored license key, or null if no key is
        /// stored. Used by the UI to confirm to the admin exactly which key
        /// the system believes is active.
        /// </summary>
        public string ActiveLicenseKey => SecureStore.Load(KeyStoreKey);

        /// <summary>
        /// UTC expiry of the (cached, as of the last successful server
        /// check) stored license key, if any. Null when there is no stored
        /// key or the cache is unreadable/lacks an expiry date — in which
        /// case the UI simply omits the date rather than showing a wrong
        /// one. Reads the same cache ValidateAsync/ActivateAsync already
        /// maintain; it does not perform a fresh network request.
        /// </summary>
        public DateTime? LastKnownExpiresAtUtc
        {
            get
            {
                string cachedJson = SecureStore.Load(ValidationCacheKey);
                if (cachedJson == null)
                    return null;

                try
                {
                    // This uses default options, which read PascalCase names case-sensitively.
                    // That matches CacheValidation, which also serializes without JsonOpts.
                    // Reading with the camel-case JsonOpts would find no ExpiresAt.
                    return JsonSerializer.Deserialize<CachedValidation>(cachedJson, null)?.ExpiresAt;
                }
                catch
                {
                    return null; // corrupt cache — treat as unknown.
                }
            }
        }

        /// <summary>
        /// Activates a license key for this machine instance: sends the
        /// key + a stable hardware ID up to the relay, stores both the key
        /// and the returned instance ID locally, and caches an "active"
        /// validation for offline grace.
        /// </summary>
        public async Task<(bool Success, string ErrorMessage)> ActivateAsync(string licenseKey)
        {
            // Whitespace is trimmed so the stored key and the comparisons never differ by spaces
            // around it.
            licenseKey = (licenseKey ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(licenseKey))
                return (false, "Please enter a license key.");

            var existingKey = SecureStore.Load(KeyStoreKey);

            if (HasStoredLicense
                && string.Equals(existingKey, licenseKey, StringComparison.OrdinalIgnoreCase))
            {
                // Re-entering the key that is already stored: if the server
                // still accepts it there is nothing more to do; otherwise
                // fall through to a fresh activation.
                var currentStatus = await ValidateAsync().ConfigureAwait(false);
                if (currentStatus == LicenseStatus.Valid)
                    return (true, null);
            }
            else if (HasStoredLicense && existingKey != null)
            {
                // Switching from one license key to a different one: the
                // license previously activated on this machine must be
                // released first — otherwise the server still treats that
                // old key as holding this install's seat, and the new key
                // would be refused with "machine limit reached".
                var (released, releaseError) = await DeactivateAsync().ConfigureAwait(false);
                if (!released)
                {
                    // Do NOT proceed with activating the new key; report the
                    // real reason so the user can fix it (e.g. retry once
                    // online) instead.
                    return (false,
                        "Could not switch license keys: failed to release the current one first ("
                        + (releaseError ?? "unknown error") + "). Check your connection and try again.");
                }
            }

            // The same ID must be sent on each activation for the server to count this PC as one
            // instance.
            string machineId = MachineIdentity.GetStableId();

            var (httpOk, statusCode, body) = await _client.PostAsync(
                "activate",
                new { LicenseKey = licenseKey, InstanceName = machineId }).ConfigureAwait(false);

            if (!httpOk || body == null)
                return (false, "Could not reach the license server. Check your internet connection.");

            // Any non-200 reply is shown using the server's own message when its body parses.
            if (statusCode != 200)
                return (false, TryParseError(body) ?? "This license key is not valid.");

            var resp = JsonSerializer.Deserialize<ActivateResponse>(body, JsonOpts);
            if (resp == null || resp.Instance?.Id == null)
                return (false, "Unexpected response from the license server.");

            // The key and the instance ID are saved together, because HasStoredLicense requires
            // both.
            SecureStore.Save(KeyStoreKey, licenseKey);
            SecureStore.Save(InstanceStoreKey, resp.Instance.Id);
            // The seeded cache has no expiry, so LastKnownExpiresAtUtc stays null until the next
            // successful ValidateAsync.
            CacheValidation(new ValidateResponse { Status = "active", Key = licenseKey });

            return (true, null);
        }

        /// <summary>
        /// Re-checks the stored key against the license server (via the
        /// relay) using the stored instance ID. Falls back to grace-period
        /// logic if the network is unavailable and a cached validation is
        /// still fresh.
        /// </summary>
        public async Task<LicenseStatus> ValidateAsync()
        {
            string key = SecureStore.Load(KeyStoreKey);
            string instanceId = SecureStore.Load(InstanceStoreKey);

            if (key == null || instanceId == null)
                return LicenseStatus.NotActivated;

            var (httpOk, statusCode, body) = await _client.PostAsync(
                "validate",
                new { LicenseKey = key, InstanceId = instanceId }).ConfigureAwait(false);

            if (httpOk && statusCode == 200 && body != null)
            {
                var resp = JsonSerializer.Deserialize<ValidateResponse>(body, JsonOpts);
                // Any 200 reply is cached, including a non-active status, so the offline fallback
                // later returns Invalid for it too.
                CacheValidation(resp);
                if (resp.Status != "active")
                    return LicenseStatus.Invalid;
                if (resp.ExpiresAt != null && resp.ExpiresAt < DateTime.UtcNow)
                    return LicenseStatus.Expired;
                return LicenseStatus.Valid;
            }

            // Other codes, such as 5xx, fall through to the cached result.
            if (httpOk && (statusCode == 400 || statusCode == 401 || statusCode == 404))
                return LicenseStatus.Invalid; // server explicitly says no — don't rely on cache.

            // Network failure: honor any recent, verified validation instead.
            return LoadCachedValidationWithGrace();
        }

        /// <summary>
        /// Removes the license from this machine, freeing up the seat so the
        /// admin can point it at a different PC. Safe to call even if no
        /// license is stored (returns success).
        /// </summary>
        public async Task<(bool Success, string ErrorMessage)> DeactivateAsync()
        {
            string key = SecureStore.Load(KeyStoreKey);
            string instanceId = SecureStore.Load(InstanceStoreKey);

            // Nothing stored locally at all — treat as already "deactivated"
            // so callers (including ActivateAsync's replace-before-activate
            // path) can always proceed to a fresh activation.
            if (key == null || instanceId == null)
                return (true, null);

            var (httpOk, statusCode, body) = await _client.PostAsync(
                "deactivate",
                new { LicenseKey = key, InstanceId = instanceId }).ConfigureAwait(false);

            // Only a transport failure keeps local data. Any HTTP reply, even a rejection, removes
            // the key, the instance ID and the cache below.
            if (!httpOk)
                return (false, "Could not deactivate key.");

            SecureStore.Delete(KeyStoreKey);
            SecureStore.Delete(InstanceStoreKey);
            SecureStore.Delete(ValidationCacheKey);

            return statusCode == 200
                ? (true, null)
                : (false, "Server rejected the deactivation request.");
        }

        private void CacheValidation(ValidateResponse data)
        {
            var cached = new CachedValidation
            {
                CheckedAtUtc = DateTime.UtcNow,
                Status = data.Status,
                ExpiresAt = data.ExpiresAt
            };
            SecureStore.Save(ValidationCacheKey, JsonSerializer.Serialize(cached));
        }

        private LicenseStatus LoadCachedValidationWithGrace()
        {
            string cachedJson = SecureStore.Load(ValidationCacheKey);
            if (cachedJson == null)
                return LicenseStatus.Invalid;

            var cached = JsonSerializer.Deserialize<CachedValidation>(cachedJson);
            // The allowance is measured from the last cached check. For example, 6.9 days since
            // then passes, while 7.1 days returns Invalid.
            if ((DateTime.UtcNow - cached.CheckedAtUtc).TotalDays > OfflineGraceDays)
                return LicenseStatus.Invalid;

            if (cached.Status != "active")
                return LicenseStatus.Invalid;
            if (cached.ExpiresAt != null && cached.ExpiresAt < DateTime.UtcNow)
                return LicenseStatus.Expired;

            return LicenseStatus.Valid;
        }

        private static string TryParseError(string body)
        {
            try
            {
                var err = JsonSerializer.Deserialize<ErrorResponse>(body, JsonOpts);
                // Message is preferred, Error is used when Message is absent, and null makes the
                // caller use its own text.
                return err?.Message ?? err?.Error;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// This shape is stored with default options, so its property names appear in PascalCase in
        /// the cache.
        /// </summary>
        private class CachedValidation
        {
            public DateTime CheckedAtUtc { get; set; }
            public string Status { get; set; }
            public DateTime? ExpiresAt { get; set; }
        }
    }
}
