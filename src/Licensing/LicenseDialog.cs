/*
 * A fixed-size WinForms dialog shows the current license or trial state and lets the user activate
 * a typed key or deactivate the stored one. Every label and button is driven by LicenseGateway's
 * static state. After each gateway call succeeds, the dialog awaits RefreshAsync and then rebuilds
 * the info and key labels from the updated CurrentStatus. SetBusy disables both action buttons
 * while a call is in flight and then recomputes them once it finishes.
 */
using CadDash.Licensing.Models;
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace CadDash.Licensing
{
    /// <summary>
    /// Modal dialog for entering/activating a license key and deactivating
    /// the current one.
    /// </summary>
    public class LicenseDialog : Form
    {
        private Label _infoLabel;
        private Label _activeKeyLabel;
        private TextBox _keyBox;
        private Label _statusLabel;
        private Button _activateButton;
        private Button _deactivateButton;
        private Button _closeButton;

        public LicenseDialog()
        {
            UiUtilities.WithPluginCulture(BuildUi);
            // This must run after BuildUi, because it reads _keyBox and writes _activateButton,
            // and both are null until BuildUi creates them.
            UpdateActivateButtonState();
        }

        private void BuildUi()
        {
            Text = LicenseDialogResources.DialogTitle;
            Width = 440;
            Height = 260;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;

            _infoLabel = new Label
            {
                Left = 15,
                Top = 15,
                Width = 400,
                Height = 40,
                Text = BuildInfoText()
            };

            _activeKeyLabel = new Label
            {
                Left = 15,
                Top = 55,
                Width = 400,
                Height = 18,
                Font = new Font(Font, FontStyle.Italic),
                ForeColor = Color.DimGray,
                Text = BuildActiveKeyText()
            };

            var keyLabel = new Label
            {
                Text = LicenseDialogResources.LicenseKeyLabel,
                Left = 15,
                Top = 88,
                Width = 90
            };

            _keyBox = new TextBox
            {
                Left = 110,
                Top = 85,
                Width = 300
            };
            // The Activate button's enabled state is re-evaluated on every keystroke, so it tracks
            // the trimmed text against the active key.
            _keyBox.TextChanged += (s, e) => UpdateActivateButtonState();

            _statusLabel = new Label
            {
                Left = 15,
                Top = 118,
                Width = 400,
                Height = 20,
                ForeColor = Color.DarkRed
            };

            _activateButton = new Button
            {
                Text = LicenseDialogResources.ActivateButton,
                Left = 110,
                Top = 155,
                Width = 90
            };
            _activateButton.Click += OnActivateClick;

            // The enabled state is taken once here, and SetBusy(false) recomputes it after each
            // activate or deactivate call.
            _deactivateButton = new Button
            {
                Text = LicenseDialogResources.DeactivateButton,
                Left = 210,
                Top = 155,
                Width = 130,
                Enabled = LicenseGateway.CurrentStatus == LicenseStatus.Valid
            };
            _deactivateButton.Click += OnDeactivateClick;

            _closeButton = new Button
            {
                Text = LicenseDialogResources.CloseButton,
                Left = 350,
                Top = 155,
                Width = 60
            };
            _closeButton.Click += (s, e) => Close();

            Controls.AddRange(new Control[]
            {
                _infoLabel, _activeKeyLabel, keyLabel, _keyBox, _statusLabel,
                _activateButton, _deactivateButton, _closeButton
            });
        }

        /// <summary>
        /// Top text: what the current status actually means for the user.
        /// For a Valid license, this shows the actual expiry date.
        /// </summary>
        private string BuildInfoText()
        {
            // NotActivated, Invalid and any unlisted status such as Unknown all fall through to
            // the generic default text.
            switch (LicenseGateway.CurrentStatus)
            {
                case LicenseStatus.TrialActive:
                    return UiUtilities.WithPluginCulture(() =>
                        string.Format(LicenseDialogResources.InfoTrialActive, LicenseGateway.TrialDaysRemaining));
                case LicenseStatus.TrialExpired:
                    return UiUtilities.WithPluginCulture(() =>
                        LicenseDialogResources.InfoTrialExpired);
                case LicenseStatus.Valid:
                    return UiUtilities.WithPluginCulture(() =>
                        string.Format(LicenseDialogResources.InfoValid, BuildExpiryLine()));
                case LicenseStatus.Expired:
                    return UiUtilities.WithPluginCulture(() =>
                        string.Format(LicenseDialogResources.InfoExpired, BuildExpiryLine()));
                case LicenseStatus.NotActivated:
                case LicenseStatus.Invalid:
                default:
                    return UiUtilities.WithPluginCulture(() =>
                        LicenseDialogResources.InfoDefault);
            }
        }

        /// <summary>
        /// Builds the "... — valid until 15 April 2026 (18 days remaining)"
        /// line from LicenseGateway's cached expiry date.
        /// </summary>
        private string BuildExpiryLine()
        {
            var expiresAt = LicenseGateway.LicenseExpiresAtUtc;
            // With no cached expiry, an empty string is returned, so the Valid and Expired texts
            // are formatted with nothing in place of the date line.
            if (!expiresAt.HasValue)
                return string.Empty;

            DateTime expiresAtLocal = expiresAt.Value.ToLocalTime();
            // A partial day rounds up, so 17.2 days left shows as 18. An expiry 1.5 days in the
            // past gives Ceiling(-1.5) = -1, which takes the expired branch below.
            int daysRemaining = (int)Math.Ceiling((expiresAt.Value - DateTime.UtcNow).TotalDays);
            // The month name follows CurrentUICulture at call time, and BuildInfoText makes this
            // call from inside its WithPluginCulture lambda.
            string dateText = expiresAtLocal.ToString("d MMMM yyyy", CultureInfo.CurrentUICulture);

            if (daysRemaining < 0)
                return string.Format(LicenseDialogResources.ExpiredSuffix, dateText);

            return string.Format(LicenseDialogResources.ExpiresSuffix, dateText, daysRemaining);
        }

        private string BuildActiveKeyText()
        {
            string key = LicenseGateway.ActiveLicenseKey;
            // A null key leaves the italic line blank, which is the case for trial-only installs.
            if (key == null)
                return string.Empty;

            return UiUtilities.WithPluginCulture(() =>
                string.Format(LicenseDialogResources.ActiveKeyText, key));
        }

        /// <summary>
        /// Enables Activate only when a key has been entered and it is not
        /// the key that is already active and valid.
        /// </summary>
        private void UpdateActivateButtonState()
        {
            string entered = _keyBox.Text.Trim();
            // The comparison is case-insensitive and uses the trimmed text, so " ABC-1 " matches
            // an active valid key "abc-1" and leaves Activate disabled.
            bool enteredSameAsActive = LicenseGateway.CurrentStatus == LicenseStatus.Valid
                && string.Equals(entered, LicenseGateway.ActiveLicenseKey, StringComparison.OrdinalIgnoreCase);
            _activateButton.Enabled = entered.Length > 0 && !enteredSameAsActive;
        }

        private async void OnActivateClick(object sender, EventArgs e)
        {
            // Disabling both buttons before the first await stops a second click from starting an
            // overlapping call, since async void handlers are not awaited by the caller.
            SetBusy(true, UiUtilities.WithPluginCulture(() => LicenseDialogResources.ActivatingStatus));

            // The untrimmed text is passed on, because LicenseManager.ActivateAsync trims it and
            // rejects an empty key itself.
            var (success, error) = await LicenseGateway.ActivateAsync(_keyBox.Text);
            if (success)
            {
                _statusLabel.ForeColor = Color.DarkGreen;
                _statusLabel.Text = UiUtilities.WithPluginCulture(() => LicenseDialogResources.ActivatedSuccessStatus);
                // CurrentStatus must be refreshed before the labels are rebuilt, because
                // BuildInfoText and SetBusy both read it. The control updates after this await
                // rely on resuming on the WinForms UI context.
                await LicenseGateway.RefreshAsync();
                _infoLabel.Text = BuildInfoText();
                _activeKeyLabel.Text = BuildActiveKeyText();
                // Clearing the box raises TextChanged, which disables Activate until a new key is
                // typed.
                _keyBox.Clear();
            }
            else
            {
                _statusLabel.ForeColor = Color.DarkRed;
                // A null error from the gateway falls back to the generic resource text. On
                // failure no refresh happens, so the info labels keep their previous content.
                _statusLabel.Text = error ?? LicenseDialogResources.ActivationFailedDefault;
            }

            SetBusy(false, null);
        }

        private async void OnDeactivateClick(object sender, EventArgs e)
        {
            SetBusy(true, UiUtilities.WithPluginCulture(() => LicenseDialogResources.DeactivatingStatus));

            var (success, error) = await LicenseGateway.DeactivateAsync();
            if (success)
            {
                _statusLabel.ForeColor = Color.DarkGreen;
                _statusLabel.Text = UiUtilities.WithPluginCulture(() => LicenseDialogResources.DeactivatedSuccessStatus);
                // Deactivation can change the status from Valid, so the refresh lets SetBusy
                // disable the Deactivate button afterwards.
                await LicenseGateway.RefreshAsync();
                _infoLabel.Text = BuildInfoText();
                _activeKeyLabel.Text = BuildActiveKeyText();
            }
            else
            {
                _statusLabel.ForeColor = Color.DarkRed;
                _statusLabel.Text = error ?? UiUtilities.WithPluginCulture(() => LicenseDialogResources.DeactivationFailedDefault);
            }

            SetBusy(false, null);
        }

        private void SetBusy(bool busy, string message)
        {
            if (busy)
            {
                _activateButton.Enabled = false;
                _deactivateButton.Enabled = false;
            }
            else
            {
                UpdateActivateButtonState();
                _deactivateButton.Enabled = LicenseGateway.CurrentStatus == LicenseStatus.Valid;
            }

            if (message != null)
            {
                // Progress messages are shown in black to set them apart from the green success
                // and dark-red error texts.
                _statusLabel.ForeColor = Color.Black;
                _statusLabel.Text = message;
            }
        }
    }
}
