using System;
using System.Globalization;
using System.Threading.Tasks;

namespace CadDash.Licensing
{
    public class TrialStatus
    {
        public int DaysRemaining { get; set; }
        public bool Expired { get; set; }
    }

    public class TrialManager
    {
        private const string TrialStartKey = "trial_start_utc";
        private const int TrialDays = 14;

        /// <summary>
        /// The first call stores the trial start (UTC, round-trip format). A stored start that
        /// cannot be read counts as an ended trial rather than a new one. Completes synchronously.
        /// </summary>
        public Task<TrialStatus> EnsureStartedAndGetStatusAsync()
        {
            string stored = SecureStore.Load(TrialStartKey);
            DateTime startUtc;
            if (stored == null && !SecureStore.Exists(TrialStartKey))
            {
                startUtc = DateTime.UtcNow;
                SecureStore.Save(TrialStartKey, startUtc.ToString("o", CultureInfo.InvariantCulture));
            }
            else if (stored == null || !DateTime.TryParse(stored, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out startUtc))
            {
                return Task.FromResult(new TrialStatus { DaysRemaining = 0, Expired = true });
            }

            // Partial days count as whole ones: the first day shows 14 days remaining.
            double daysLeft = (startUtc.ToUniversalTime().AddDays(TrialDays) - DateTime.UtcNow).TotalDays;
            return Task.FromResult(new TrialStatus
            {
                DaysRemaining = Math.Max(0, (int)Math.Ceiling(daysLeft)),
                Expired = daysLeft <= 0
            });
        }
    }
}
