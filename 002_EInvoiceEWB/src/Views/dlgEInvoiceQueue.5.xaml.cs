/*
 * Handles the queue dialog's E-Way Bill actions for one selected document: saving a generated
 * payload as indented JSON to a file the user picks, opening the portal browser window with that
 * JSON written ahead of time, and recording an EWB number typed in by hand. The three EWB handlers
 * get their row from GetTargetItem, stop with a prompt when it returns null, and send any
 * exception to AuditLogger and a message box. A captured or manually entered EWB string goes
 * through SaveEwbToDocument, and then the row's Status and ErrorMessage are updated. The remaining
 * handlers set selection on every item, reload the queue, or run the sync.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using EInvoiceEWB.Services;
using InventoryPlusPlugIn;

namespace EInvoiceEWB.Views
{
    public partial class dlgEInvoiceQueue : Window
    {
        private void btnExportEwbJson_Click(object sender, RoutedEventArgs e)
        {
            var target = GetTargetItem();
            if (target == null)
            {
                MessageBox.Show("Please select a document in the list to export E-Way Bill JSON.", "Selection Required", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                var payload = GenerateNicPayloadForItem(target);
                // With no payload the user is warned and no dialog or file is produced.
                if (payload == null)
                {
                    MessageBox.Show($"Could not build payload for document #{target.BillNo}.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                string formatted = Newtonsoft.Json.JsonConvert.SerializeObject(payload, Newtonsoft.Json.Formatting.Indented);

                var dlg = new Microsoft.Win32.SaveFileDialog();
                dlg.Title = $"Export Government E-Way Bill JSON - {target.DocType} #{target.BillNo}";
                dlg.Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*";
                // Splitting on invalid file-name characters and joining with underscores turns
                // each such character into "_", so a BillNo of "A/12" with DocType "INV" gives
                // "EWB_INV_A_12.json".
                dlg.FileName = string.Join("_", $"EWB_{target.DocType}_{target.BillNo}.json".Split(System.IO.Path.GetInvalidFileNameChars()));

                // ShowDialog returns a nullable bool, so Cancel and a closed dialog both leave the
                // row untouched.
                if (dlg.ShowDialog() == true)
                {
                    System.IO.File.WriteAllText(dlg.FileName, formatted);
                    // Status changes only after WriteAllText returns; a failed write goes to the
                    // catch block with the row unchanged.
                    target.Status = "JSON Exported";
                    target.ErrorMessage = $"Saved: {System.IO.Path.GetFileName(dlg.FileName)}";
                    var result = MessageBox.Show($"E-Way Bill JSON successfully exported!\n\nFile: {dlg.FileName}\n\nWould you like to open the containing folder?", "Export Successful", MessageBoxButton.YesNo, MessageBoxImage.Information);
                    if (result == MessageBoxResult.Yes)
                    {
                        // The /select switch opens Explorer on the folder with the file
                        // highlighted, and the quotes keep paths containing spaces in one
                        // argument.
                        System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{dlg.FileName}\"");
                    }
                }
            }
            catch (Exception ex)
            {
                AuditLogger.LogError("dlgEInvoiceQueue", ex, "Failed to export EWB JSON");
                MessageBox.Show($"Failed to export E-Way Bill JSON: {ex.Message}", "Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnOpenEwbAssistant_Click(object sender, RoutedEventArgs e)
        {
            var target = GetTargetItem();
            if (target == null)
            {
                MessageBox.Show("Please select a document in the list to launch the EWB Portal Assistant.", "Selection Required", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                var payload = GenerateNicPayloadForItem(target);
                // Stays null when no payload can be built, and the browser window is still opened
                // with null.
                string jsonPath = null;

                if (payload != null)
                {
                    string formatted = Newtonsoft.Json.JsonConvert.SerializeObject(payload, Newtonsoft.Json.Formatting.Indented);
                    string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    string tempDir = System.IO.Path.Combine(localAppData, "InventoryPlus", "EwbJson");
                    // CreateDirectory does nothing when the folder already exists, so repeated
                    // launches reuse it.
                    System.IO.Directory.CreateDirectory(tempDir);

                    jsonPath = System.IO.Path.Combine(tempDir, string.Join("_", $"EWB_{target.DocType}_{target.BillNo}.json".Split(System.IO.Path.GetInvalidFileNameChars())));
                    // The same document always maps to the same name, so a later launch overwrites
                    // the earlier file.
                    System.IO.File.WriteAllText(jsonPath, formatted);
                }

                string sellerGstin = Config.EInvoiceSettings.Instance.SellerGstin;

                var win = new EInvoiceEWB.Automation.WebView2.EInvoiceBrowserWindow(sellerGstin, jsonPath, target.BillNo, "https://ewaybillgst.gov.in/login.aspx");
                win.Owner = this;
                // ShowDialog blocks until the browser closes, which is why CapturedResult can be
                // read right after.
                win.ShowDialog();

                if (win.CapturedResult != null && win.CapturedResult.Success)
                {
                    string ewbNo = win.CapturedResult.EwbNo;
                    // A successful capture with a blank number records nothing.
                    if (!string.IsNullOrWhiteSpace(ewbNo))
                    {
                        // The validity time is written day-month-year with 24-hour time, after the
                        // number and a pipe separator.
                        string formattedEwb = $"E-Way Bill No: {ewbNo} | Valid Until: {win.CapturedResult.EwbValidUntil:dd-MM-yyyy HH:mm}";
                        SaveEwbToDocument(target, formattedEwb);
                        target.Status = "EWB Recorded";
                        target.ErrorMessage = formattedEwb;
                    }
                }
            }
            catch (Exception ex)
            {
                AuditLogger.LogError("dlgEInvoiceQueue", ex, "Failed to open EWB Assistant");
                MessageBox.Show($"Failed to launch E-Way Bill Portal Assistant: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnEnterManualEwb_Click(object sender, RoutedEventArgs e)
        {
            var target = GetTargetItem();
            if (target == null)
            {
                MessageBox.Show("Please select a document in the list to enter the E-Way Bill Number.", "Selection Required", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                var ewbWin = new dlgManualEwbEntry(target.DocType, target.BillNo, target.GeneratedAt, target.TotalInvoiceValue);
                ewbWin.Owner = this;
                // Only an accepted dialog records anything; its formatted details become both the
                // saved text and the row message.
                if (ewbWin.ShowDialog() == true)
                {
                    string formattedEwb = ewbWin.EwbDetailsFormatted;
                    SaveEwbToDocument(target, formattedEwb);
                    target.Status = "EWB Recorded";
                    target.ErrorMessage = formattedEwb;
                    MessageBox.Show($"E-Way Bill #{ewbWin.EwbNumber} recorded successfully for {target.DocType} #{target.BillNo}.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                AuditLogger.LogError("dlgEInvoiceQueue", ex, "Failed to record manual EWB");
                MessageBox.Show($"Failed to record E-Way Bill details: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sends the EWB text to the host through a plugin event whose param is an ExpandoObject
        /// filled in at runtime. DocType "CHL" builds a challan update keyed by RefNo and RefDate,
        /// and every other DocType builds a bill update keyed by BillNo and BillDate. GeneratedAt
        /// supplies the date in both cases.
        /// </summary>
        private void SaveEwbToDocument(QueueItemViewModel item, string ewbFormatted)
        {
            var args = new PluginEventArgs();
            args.pluginType = PluginType.EWBOperationDetails;
            args.param = new System.Dynamic.ExpandoObject();

            if (item.DocType == "CHL")
            {
                args.param.Action = "UpdateChallanEwbDetails";
                args.param.RefNo = item.BillNo;
                args.param.RefDate = item.GeneratedAt;
                args.param.EwbDetails = ewbFormatted;
            }
            else
            {
                args.param.Action = "UpdateBillEInvoiceDetails";
                args.param.BillNo = item.BillNo;
                args.param.BillDate = item.GeneratedAt;
                args.param.EwbDetails = ewbFormatted;
            }

            // When Instance is null no event is raised, but callers still mark the row "EWB
            // Recorded".
            EInvoiceEWBPlugin.Instance?.OnRaisePluginEvent(args);
        }

        private void btnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            // Marks every loaded item, whatever its status.
            foreach (var item in _items) item.IsSelected = true;
        }

        private void btnUnselectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _items) item.IsSelected = false;
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            LoadQueue();
        }

        private async void btnProcessSync_Click(object sender, RoutedEventArgs e)
        {
            // Awaiting keeps the UI thread responsive while the selected items are processed.
            await ProcessSelectedItemsAsync();
        }
    }
}
