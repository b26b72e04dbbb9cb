/*
 * Captures a government e-invoice acknowledgment, either typed into the detail boxes or pasted as
 * raw response text that is parsed to fill them. A change in the raw box runs
 * ResponseInterceptor.ParseGovResponse and copies the non-blank fields it returns into the
 * matching boxes. Applying requires an IRN and builds CapturedResult from the boxes, and the
 * caller reads it after a true dialog result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using EInvoiceEWB.Models;
using EInvoiceEWB.Automation.WebView2;

namespace EInvoiceEWB.Views
{
    /// <summary>
    /// Manual GSTN Acknowledgment Capture Dialog
    /// </summary>
    public partial class dlgManualAckEntry : Window
    {
        public EInvoiceResult CapturedResult { get; private set; }

        public dlgManualAckEntry(string initialText = null)
        {
            InitializeComponent();
            // Defaults the ack date to the current local time; a parsed response that carries its
            // own date replaces it.
            txtAckDate.Text = DateTime.Now.ToString("dd-MM-yyyy HH:mm");

            if (!string.IsNullOrWhiteSpace(initialText))
            {
                txtRawInput.Text = initialText;
            }
        }

        private void btnPasteClipboard_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Non-text clipboard content leaves the raw box unchanged, and a clipboard access
                // error is reported in a message box instead of being thrown.
                if (System.Windows.Clipboard.ContainsText())
                {
                    txtRawInput.Text = System.Windows.Clipboard.GetText();
                }
                else
                {
                    MessageBox.Show("Clipboard does not contain any text.", "Notice", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to read clipboard: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void txtRawInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                string inputText = txtRawInput.Text;
                // Blank input is skipped, so clearing the raw box keeps the values already in the
                // detail boxes.
                if (string.IsNullOrWhiteSpace(inputText)) return;

                EInvoiceResult parsed = ResponseInterceptor.ParseGovResponse(inputText);
                // Only a successful parse is applied, and each box is overwritten only when its
                // parsed value is non-blank, so fields missing from the response keep what the
                // user typed.
                if (parsed != null && parsed.Success)
                {
                    if (!string.IsNullOrWhiteSpace(parsed.Irn)) txtIrn.Text = parsed.Irn;
                    if (!string.IsNullOrWhiteSpace(parsed.AckNo)) txtAckNo.Text = parsed.AckNo;
                    if (!string.IsNullOrWhiteSpace(parsed.AckDate)) txtAckDate.Text = parsed.AckDate;
                    if (!string.IsNullOrWhiteSpace(parsed.SignedQRCode)) txtSignedQr.Text = parsed.SignedQRCode;
                    if (!string.IsNullOrWhiteSpace(parsed.EwbNo)) txtEwbNo.Text = parsed.EwbNo;
                    if (!string.IsNullOrWhiteSpace(parsed.EwbValidUntil)) txtEwbValidUntil.Text = parsed.EwbValidUntil;
                }
            }
            catch
            {
                // ignored during active typing parse
            }
        }

        private void btnApplyAndPrint_Click(object sender, RoutedEventArgs e)
        {
            // Only the IRN is required, and only for being non-blank; every other field may be
            // empty and is stored trimmed, with null text turned into an empty string.
            string irn = (txtIrn.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(irn))
            {
                System.Windows.MessageBox.Show("Please provide a valid 64-character Government IRN.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtIrn.Focus();
                return;
            }

            // Success and Status are fixed values, and GeneratedAt is the local time of the click
            // rather than the ack date.
            CapturedResult = new EInvoiceResult
            {
                Success = true,
                Status = "Generated",
                Irn = irn,
                AckNo = (txtAckNo.Text ?? "").Trim(),
                AckDate = (txtAckDate.Text ?? "").Trim(),
                SignedQRCode = (txtSignedQr.Text ?? "").Trim(),
                EwbNo = (txtEwbNo.Text ?? "").Trim(),
                EwbValidUntil = (txtEwbValidUntil.Text ?? "").Trim(),
                GeneratedAt = DateTime.Now
            };

            // CapturedResult stays null on cancel, so callers should read it only after a true
            // dialog result.
            this.DialogResult = true;
            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
