/*
 * Settings panel that copies the shared EInvoiceSettings.Instance into its controls when loaded
 * and copies them back when Save is clicked. Combo box indices are mapped to fixed strings and day
 * counts in both directions, so LoadSettings and btnSave_Click must keep the same order of items.
 * Saving also stores a profile keyed by the seller GSTIN in Companies and starts or stops the
 * session heartbeat before persisting. The remaining buttons run a portal connection test, open a
 * portal login window after saving credentials, and run maintenance: clearing cached QR bitmaps,
 * zipping the previous financial year to the Desktop and purging audit logs by the saved
 * retention.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using EInvoiceEWB.Config;
using EInvoiceEWB.Services;
using EInvoiceEWB.Automation.WebView2;

namespace EInvoiceEWB.Views
{
    public partial class ucEInvoiceSettings : UserControl
    {
        public ucEInvoiceSettings()
        {
            InitializeComponent();
            // Settings are read on Loaded rather than in the constructor, so each time the control
            // is loaded the fields show the current shared settings.
            this.Loaded += UcEInvoiceSettings_Loaded;
        }

        private void UcEInvoiceSettings_Loaded(object sender, RoutedEventArgs e)
        {
            LoadSettings();
        }

        private void LoadSettings()
        {
            var cfg = EInvoiceSettings.Instance;

            txtSellerGstin.Text = cfg.SellerGstin ?? "";
            txtLegalName.Text = cfg.LegalName ?? "";
            txtTradeName.Text = cfg.TradeName ?? "";
            // Blank pin and state codes show fixed fallback values, which become settings only
            // once Save is clicked.
            txtPinCode.Text = !string.IsNullOrWhiteSpace(cfg.PinCode) ? cfg.PinCode : "560001";
            txtStateCode.Text = !string.IsNullOrWhiteSpace(cfg.StateCode) ? cfg.StateCode : "29";
            txtPortalUsername.Text = cfg.PortalUsername ?? "";
            // The box is filled with EncryptedPassword as stored, and Save writes the box content
            // back to the same property.
            txtPortalPassword.Password = cfg.EncryptedPassword ?? "";

            if (cmbEnvironment != null)
            {
                // Index 1 is Sandbox; any other stored value, including null, shows index 0, which
                // saves back as Production.
                cmbEnvironment.SelectedIndex = string.Equals(cfg.Environment, "Sandbox", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            }

            if (cmbLogRetention != null)
            {
                // Only 10, 30, 90 and 180 have entries; any other stored value shows the 30-day
                // entry, so saving then writes 30.
                switch (cfg.LogRetentionDays)
                {
                    case 10: cmbLogRetention.SelectedIndex = 0; break;
                    case 30: cmbLogRetention.SelectedIndex = 1; break;
                    case 90: cmbLogRetention.SelectedIndex = 2; break;
                    case 180: cmbLogRetention.SelectedIndex = 3; break;
                    default: cmbLogRetention.SelectedIndex = 1; break;
                }
            }

            if (cmbLogLevel != null)
            {
                cmbLogLevel.SelectedIndex = string.Equals(cfg.LogLevel, "Troubleshoot", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            }

            chkAutoGenerateB2B.IsChecked = cfg.AutoGenerateB2B;
            chkAutoGenerateEwb.IsChecked = cfg.AutoGenerateEwbAbove50k;
            // Zero or negative stored values show 25 and 180 as defaults.
            txtDefaultDistance.Text = cfg.DefaultDistanceKm > 0 ? cfg.DefaultDistanceKm.ToString() : "25";
            txtQrSize.Text = cfg.QrDimensionPixels > 0 ? cfg.QrDimensionPixels.ToString() : "180";

            if (cmbPosTimeoutAction != null)
            {
                cmbPosTimeoutAction.SelectedIndex = string.Equals(cfg.PosTimeoutAction, "SilentQueue", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            }

            if (chkSessionHeartbeat != null)
            {
                chkSessionHeartbeat.IsChecked = cfg.EnableSessionHeartbeat;
            }

            // The same summary is rebuilt after a successful save, so both places must keep the
            // same format.
            lblStorageUsage.Text = string.Format("• Active FY: {0} | Auto Log Retention: {1} Days | Mode: {2}",
                Data.EInvoiceRepository.GetFinancialYearKey(DateTime.Now), cfg.LogRetentionDays, cfg.LogLevel);
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var cfg = EInvoiceSettings.Instance;

                cfg.SellerGstin = txtSellerGstin.Text.Trim();
                cfg.LegalName = txtLegalName.Text.Trim();
                cfg.TradeName = txtTradeName.Text.Trim();
                cfg.PinCode = txtPinCode.Text.Trim();
                cfg.StateCode = txtStateCode.Text.Trim();
                cfg.PortalUsername = txtPortalUsername.Text.Trim();
                cfg.EncryptedPassword = txtPortalPassword.Password;

                // Multi-Company Profile Dictionary Sync
                if (!string.IsNullOrWhiteSpace(cfg.SellerGstin))
                {
                    // Replaces any profile already stored under this GSTIN, so there is one
                    // profile per GSTIN; a blank GSTIN writes no profile.
                    cfg.Companies[cfg.SellerGstin] = new CompanyProfile
                    {
                        Gstin = cfg.SellerGstin,
                        LegalName = cfg.LegalName,
                        TradeName = cfg.TradeName,
                        PinCode = cfg.PinCode,
                        StateCode = cfg.StateCode,
                        PortalUsername = cfg.PortalUsername,
                        EncryptedPassword = cfg.EncryptedPassword
                    };
                }

                // A missing environment combo saves Production, while the other missing combos
                // leave their setting untouched.
                cfg.Environment = (cmbEnvironment != null && cmbEnvironment.SelectedIndex == 1) ? "Sandbox" : "Production";

                if (cmbLogRetention != null)
                {
                    switch (cmbLogRetention.SelectedIndex)
                    {
                        case 0: cfg.LogRetentionDays = 10; break;
                        case 1: cfg.LogRetentionDays = 30; break;
                        case 2: cfg.LogRetentionDays = 90; break;
                        case 3: cfg.LogRetentionDays = 180; break;
                        default: cfg.LogRetentionDays = 30; break;
                    }
                }

                if (cmbLogLevel != null)
                {
                    cfg.LogLevel = (cmbLogLevel.SelectedIndex == 1) ? "Troubleshoot" : "ErrorOnly";
                }

                // An indeterminate checkbox (null) is saved as true.
                cfg.AutoGenerateB2B = chkAutoGenerateB2B.IsChecked ?? true;
                cfg.AutoGenerateEwbAbove50k = chkAutoGenerateEwb.IsChecked ?? true;

                // Text that isn't an integer keeps the previous value; any parsed integer is
                // stored, and LoadSettings shows the default again for zero or less.
                if (int.TryParse(txtDefaultDistance.Text, out int dist)) cfg.DefaultDistanceKm = dist;
                if (int.TryParse(txtQrSize.Text, out int qr)) cfg.QrDimensionPixels = qr;

                if (cmbPosTimeoutAction != null)
                {
                    cfg.PosTimeoutAction = (cmbPosTimeoutAction.SelectedIndex == 1) ? "SilentQueue" : "OpenQueueImmediately";
                }

                if (chkSessionHeartbeat != null)
                {
                    cfg.EnableSessionHeartbeat = chkSessionHeartbeat.IsChecked ?? true;

                    // The heartbeat change takes effect at once, before the settings are persisted
                    // below.
                    if (cfg.EnableSessionHeartbeat)
                    {
                        SessionHeartbeatService.Instance.Start();
                    }
                    else
                    {
                        SessionHeartbeatService.Instance.Stop();
                    }
                }

                // Persisted only after every field is set; any exception in this block shows an
                // error box and leaves the status label unchanged.
                cfg.Save();

                lblSaveStatus.Text = "Configuration saved successfully.";
                lblStorageUsage.Text = string.Format("• Active FY: {0} | Auto Log Retention: {1} Days | Mode: {2}",
                    Data.EInvoiceRepository.GetFinancialYearKey(DateTime.Now), cfg.LogRetentionDays, cfg.LogLevel);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving settings: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnOpenLogs_Click(object sender, RoutedEventArgs e)
        {
            AuditLogger.OpenLogsFolder();
        }

        private async void btnTestConnection_Click(object sender, RoutedEventArgs e)
        {
            // Both test buttons are disabled while the test is awaited so it can't start twice;
            // the finally block enables them again on every path.
            if (btnTestConnection != null) btnTestConnection.IsEnabled = false;
            if (btnTestConnectionFooter != null) btnTestConnectionFooter.IsEnabled = false;

            lblSaveStatus.Text = "Running diagnostic connection test...";
            try
            {
                string gstin = txtSellerGstin.Text.Trim();
                // Uses the GSTIN typed in the box, saved or not; Item1 is the pass flag and Item2
                // the message shown in the dialog.
                var result = await WebView2Manager.Instance.TestPortalConnectionAsync(gstin);
                bool ok = result.Item1;
                string msg = result.Item2;

                lblSaveStatus.Text = ok ? "Diagnostic connection test completed." : "Diagnostic test reported issues.";

                var dlgResult = MessageBox.Show(
                     "=== GST E-Invoice & E-Way Bill Connection Diagnostic ===\n\n" + msg + "\n\nWould you like to open the Portal Login Window now to log in or test credentials?",
                     ok ? "Portal Connection Test - PASSED" : "Portal Connection Test - NOTICE",
                     MessageBoxButton.YesNo,
                     ok ? MessageBoxImage.Information : MessageBoxImage.Warning);

                if (dlgResult == MessageBoxResult.Yes)
                {
                    // Reuses the login handler, which saves the credentials and opens the modal
                    // login window.
                    btnLoginTest_Click(sender, e);
                }
            }
            catch (Exception ex)
            {
                lblSaveStatus.Text = "Diagnostic test error.";
                MessageBox.Show("Connection test failed: " + ex.Message, "Test Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                if (btnTestConnection != null) btnTestConnection.IsEnabled = true;
                if (btnTestConnectionFooter != null) btnTestConnectionFooter.IsEnabled = true;
            }
        }

        private void btnUserManual_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A false result is reported as the manual not being found.
                bool opened = dlgUserManual.OpenHtmlManual();
                if (!opened)
                {
                    MessageBox.Show("Could not locate 'UserManual.html' in the Documents folder.", "Notice", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open user manual: " + ex.Message, "Notice", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void btnLoginTest_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var cfg = EInvoiceSettings.Instance;
                string gstin = txtSellerGstin.Text.Trim();
                // A blank GSTIN box keeps the stored SellerGstin rather than clearing it, unlike
                // Save.
                if (!string.IsNullOrWhiteSpace(gstin))
                    cfg.SellerGstin = gstin;

                cfg.PortalUsername = txtPortalUsername.Text.Trim();
                cfg.EncryptedPassword = txtPortalPassword.Password;

                if (cmbEnvironment != null)
                {
                    cfg.Environment = (cmbEnvironment.SelectedIndex == 1) ? "Sandbox" : "Production";
                }

                if (!string.IsNullOrWhiteSpace(cfg.SellerGstin))
                {
                    // Only GSTIN, credentials and environment come from the form here; the name,
                    // pin and state codes in the profile are the stored ones, so unsaved edits to
                    // those fields are not included.
                    cfg.Companies[cfg.SellerGstin] = new CompanyProfile
                    {
                        Gstin = cfg.SellerGstin,
                        LegalName = cfg.LegalName,
                        TradeName = cfg.TradeName,
                        PinCode = cfg.PinCode,
                        StateCode = cfg.StateCode,
                        PortalUsername = cfg.PortalUsername,
                        EncryptedPassword = cfg.EncryptedPassword
                    };
                }

                cfg.Save();

                Automation.WebView2.EInvoiceBrowserWindow loginWindow = new Automation.WebView2.EInvoiceBrowserWindow(cfg.SellerGstin, null, null, null);
                // ShowDialog blocks this handler until the login window closes.
                loginWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error opening portal login: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnClearCache_Click(object sender, RoutedEventArgs e)
        {
            Services.MaintenanceCleanupService.PurgeTemporaryQrBitmaps(0);
            MessageBox.Show("Temporary QR bitmap cache cleared successfully.", "Maintenance", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void btnArchiveFy_Click(object sender, RoutedEventArgs e)
        {
            string gstin = txtSellerGstin.Text.Trim();
            // The key is taken for the date one year ago; with GSTIN G and key K the archive is
            // Desktop\G_K_EInvoice_Backup.zip, and a blank GSTIN gives a name starting with an
            // underscore.
            string prevFy = Data.EInvoiceRepository.GetFinancialYearKey(DateTime.Now.AddYears(-1));
            string archivePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), gstin + "_" + prevFy + "_EInvoice_Backup.zip");

            // A false result is shown as there being no directory for that year.
            bool ok = Services.MaintenanceCleanupService.ArchiveFinancialYear(gstin, prevFy, archivePath);
            if (ok)
            {
                MessageBox.Show("Previous Financial Year (" + prevFy + ") archived to Desktop:\n" + archivePath, "Archival Successful", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show("No historical directory found for " + prevFy + " to archive.", "Notice", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void btnPurgeLogs_Click(object sender, RoutedEventArgs e)
        {
            // Uses the retention already stored in settings, not an unsaved selection in the
            // combo.
            Services.AuditLogger.PurgeOldLogs(EInvoiceSettings.Instance.LogRetentionDays);
            MessageBox.Show("Expired audit logs purged successfully.", "Maintenance", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
