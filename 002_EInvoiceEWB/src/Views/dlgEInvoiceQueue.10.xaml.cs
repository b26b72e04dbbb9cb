/*
 * Sends the B2B tax invoices ticked in the queue to the government portal, one row at a time,
 * after making sure a portal session exists. A row that carries bill data is submitted through the
 * lifecycle handler. A row without it is resubmitted from the payload saved in the repository
 * through the WebView2 manager, and that record is then updated, given a QR image and saved. Each
 * successful row raises a Notify plugin event carrying the IRN, acknowledgement and e-way bill
 * details for the parent sales bill. The progress bar and status label follow the batch, the sync
 * button stays disabled while the loop runs, and the queue is reloaded at the end.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Dynamic;
using InventoryPlusPlugIn;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;
using EInvoiceEWB.Services;
using EInvoiceEWB.Data;
using EInvoiceEWB.Models;
using EInvoiceEWB.Automation.WebView2;
using EInvoiceEWB.Models.GovSchema;
using EInvoiceEWB.Rendering;
using EInvoiceEWB.Config;
using Newtonsoft.Json;

namespace EInvoiceEWB.Views
{
    public partial class dlgEInvoiceQueue : System.Windows.Window
    {
        private async Task ProcessSelectedItemsAsync()
        {
            // Only rows that are both ticked and of document type "INV" go on; ticked rows of
            // other types are ignored, and every count shown later is taken from this filtered
            // list.
            var selectedItems = _items.Where(i => i.IsSelected && i.DocType == "INV").ToList();
            if (selectedItems.Count == 0)
            {
                MessageBox.Show("Please select at least one B2B Tax Invoice to process.", "Notice", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // 1. Session / login readiness check
            if (!WebView2Manager.Instance.IsSessionActive)
            {
                // The heartbeat is probed only when the manager does not already report an active
                // session.
                bool isValidSession = await WebView2Manager.Instance.CheckSessionHeartbeatAsync();
                if (!isValidSession)
                {
                    var browserLogin = new EInvoiceEWB.Automation.WebView2.EInvoiceBrowserWindow(null, null, null, null);
                    var loginResult = browserLogin.ShowDialog();
                    // Any dialog result other than true stops the whole batch before the button,
                    // progress bar or any row is touched.
                    if (loginResult != true)
                    {
                        MessageBox.Show("Portal login is required to sync offline bills.", "Authentication Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }
            }

            // 2. Disable button and setup progress
            btnProcessSync.IsEnabled = false;
            // Progress is counted in rows, so three selected rows give a maximum of 3. Each row
            // adds one whether it is skipped, failed or generated.
            progSync.Maximum = selectedItems.Count;
            progSync.Value = 0;

            int processed = 0;
            int success = 0;
            // The seller GSTIN from settings is the fallback when bill data has none, and it keys
            // every repository lookup and save on the path without bill data.
            string gstin = EInvoiceSettings.Instance.SellerGstin;

            foreach (var item in selectedItems)
            {
                // The position shown is 1-based: while handling the second of five rows, processed
                // is 1, so the label reads "(2 of 5)".
                lblSyncStatus.Text = $"Processing Bill #{item.BillNo} ({processed + 1} of {selectedItems.Count})...";

                // Already generated rows count toward progress but not toward success. Like the
                // retail rows below, they skip the 200 ms pause at the end of the loop.
                if (string.Equals(item.Status, "Already Generated", StringComparison.OrdinalIgnoreCase))
                {
                    processed++;
                    progSync.Value = processed;
                    continue;
                }

                // A buyer GSTIN of "URP" marks a retail buyer. The row gets an explanatory
                // message, keeps its status and is never submitted.
                if (string.Equals(item.BuyerGstin, "URP", StringComparison.OrdinalIgnoreCase))
                {
                    item.ErrorMessage = "B2C Retail Invoice. Use Export EWB JSON or EWB Assistant.";
                    processed++;
                    progSync.Value = processed;
                    continue;
                }

                // A row with in-memory bill data is submitted from that data. Any other row falls
                // back to the payload stored in the repository.
                if (item.BillData != null)
                {
                    try
                    {
                        // Each field takes the bill data value first, then falls back to the row's
                        // own bill number or buyer GSTIN, the settings GSTIN, or an empty string.
                        // Round-off defaults to zero, and the last three arguments are always two
                        // empty strings and 0.
                        var result = await EInvoiceLifecycleHandler.Instance.ProcessSalesBillSaveAsync(
                            item.BillData.BillNo?.ToString() ?? item.BillNo,
                            item.GeneratedAt,
                            "INV",
                            item.BillData.SellerGstin?.ToString() ?? gstin,
                            item.BillData.SellerLegalName?.ToString() ?? "",
                            item.BillData.SellerTradeName?.ToString() ?? "",
                            item.BillData.SellerAddress?.ToString() ?? "",
                            item.BillData.SellerCity?.ToString() ?? "",
                            item.BillData.SellerPin?.ToString() ?? "",
                            item.BillData.BuyerGstin?.ToString() ?? item.BuyerGstin,
                            item.BillData.BuyerLegalName?.ToString() ?? "",
                            item.BillData.BuyerTradeName?.ToString() ?? "",
                            item.BillData.BuyerAddress?.ToString() ?? "",
                            item.BillData.BuyerCity?.ToString() ?? "",
                            item.BillData.BuyerPin?.ToString() ?? "",
                            item.BillData.BuyerStateCode?.ToString() ?? "",
                            item.BillData.Items,
                            Convert.ToDecimal(item.BillData.RoundOff ?? 0m),
                            item.TotalInvoiceValue,
                            item.BillData.VehicleNo?.ToString() ?? "",
                            "",
                            "",
                            0);

                        // A null result is handled the same way as an unsuccessful one.
                        if (result != null && result.Success)
                        {
                            item.Status = "Generated";
                            // The IRN is cut to its first 16 characters plus "...", so a
                            // 10-character IRN is shown whole followed by "...". A null IRN leaves
                            // just "IRN: ...".
                            item.ErrorMessage = $"IRN: {result.Irn?.Substring(0, Math.Min(16, result.Irn?.Length ?? 0))}...";
                            success++;

                            // Raise internal PlugIn Event to update parent Sales Bill database fields
                            var pluginEvent = new PluginEventArgs
                            {
                                pluginType = PluginType.Notify,
                                param = new ExpandoObject()
                            };

                            // The payload is an ExpandoObject filled through dynamic, so these
                            // member names become the keys the event's receiver reads, and Action
                            // names the update being requested.
                            dynamic evtData = pluginEvent.param;
                            evtData.Action = "UpdateBillEInvoiceDetails";
                            evtData.BillNo = item.BillNo;
                            evtData.BillDate = item.GeneratedAt;
                            evtData.Irn = result.Irn ?? "";
                            // Acknowledgement and e-way texts use the dd-MM-yyyy HH:mm format.
                            // They become empty strings when the number is blank, so the receiver
                            // never gets null for them.
                            evtData.AckNoDate = !string.IsNullOrWhiteSpace(result.AckNo) 
                                ? $"Ack No: {result.AckNo} | Date: {result.AckDate:dd-MM-yyyy HH:mm}" 
                                : "";
                            evtData.SignedQr = result.SignedQRCode ?? "";
                            evtData.EwbDetails = !string.IsNullOrWhiteSpace(result.EwbNo) 
                                ? $"E-Way Bill No: {result.EwbNo} | Valid Until: {result.EwbValidUntil:dd-MM-yyyy HH:mm}" 
                                : "";

                            // If no plugin instance exists, no event is raised, but the row still
                            // counts as a success.
                            EInvoiceEWBPlugin.Instance?.OnRaisePluginEvent(pluginEvent);
                        }
                        else
                        {
                            item.Status = "Failed";
                            // The portal's own error text is kept when there is one; otherwise a
                            // generic message is used.
                            item.ErrorMessage = result?.ErrorMessage ?? "Portal submission failed";
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception here fails only this row and the batch moves on to the next
                        // one.
                        item.Status = "Failed";
                        item.ErrorMessage = ex.Message;
                    }
                }
                else
                {
                    try
                    {
                        // Fetch invoice payload from data repository
                        var inv = EInvoiceRepository.GetByBillNo(gstin, item.GeneratedAt, item.BillNo);
                        // If no record is found, the row is left untouched apart from the progress
                        // count.
                        if (inv != null)
                        {
                            // With a blank payload, only the record's message is set and saved;
                            // neither the record's status nor the row's own fields change.
                            if (!string.IsNullOrWhiteSpace(inv.PayloadJson))
                            {
                                var gov = JsonConvert.DeserializeObject<GovInvoicePayload>(inv.PayloadJson);
                                // A payload that deserializes to null is skipped without any
                                // message.
                                if (gov != null)
                                {
                                    // The portal submit is bounded by the watchdog timeout
                                    // configured in settings.
                                    var result = await WebView2Manager.Instance.SubmitPayloadAsync(gov, gstin, EInvoiceSettings.Instance.WatchdogTimeoutSeconds);
                                    if (result != null && result.Success)
                                    {
                                        // Every portal output is copied onto the stored record and
                                        // its error is cleared before saving. On this path only
                                        // the record changes, not the row's own status or message.
                                        inv.Success = true;
                                        inv.Status = "Generated";
                                        inv.Irn = result.Irn;
                                        inv.AckNo = result.AckNo;
                                        inv.AckDate = result.AckDate;
                                        inv.SignedQRCode = result.SignedQRCode;
                                        inv.SignedInvoice = result.SignedInvoice;
                                        inv.EwbNo = result.EwbNo;
                                        inv.EwbDate = result.EwbDate;
                                        inv.EwbValidUntil = result.EwbValidUntil;
                                        inv.ErrorMessage = string.Empty;

                                        // Generate and store on-disk QR code PNG
                                        QrCodeService.GenerateQrBitmap(inv.SignedQRCode, EInvoiceSettings.Instance.QrDimensionPixels, gstin, inv.BillNo, inv.GeneratedAt);

                                        // Persist updated transaction
                                        EInvoiceRepository.SaveOrUpdate(gstin, inv);

                                        // Raise internal PlugIn Event to update parent Sales Bill database fields
                                        success++;
                                        // The QR image and the save run before this point. If
                                        // either throws, the catch below marks the row failed, and
                                        // no success count or event follows.
                                        var pluginEvent = new PluginEventArgs
                                        {
                                            pluginType = PluginType.Notify,
                                            param = new ExpandoObject()
                                        };

                                        dynamic evtData = pluginEvent.param;
                                        evtData.Action = "UpdateBillEInvoiceDetails";
                                        evtData.BillNo = item.BillNo;
                                        evtData.BillDate = item.GeneratedAt;
                                        evtData.Irn = result.Irn ?? "";
                                        evtData.AckNoDate = !string.IsNullOrWhiteSpace(result.AckNo) 
                                            ? $"Ack No: {result.AckNo} | Date: {result.AckDate:dd-MM-yyyy HH:mm}" 
                                            : "";
                                        evtData.SignedQr = result.SignedQRCode ?? "";
                                        evtData.EwbDetails = !string.IsNullOrWhiteSpace(result.EwbNo) 
                                            ? $"E-Way Bill No: {result.EwbNo} | Valid Until: {result.EwbValidUntil:dd-MM-yyyy HH:mm}" 
                                            : "";

                                        EInvoiceEWBPlugin.Instance?.OnRaisePluginEvent(pluginEvent);
                                    }
                                    else
                                    {
                                        // A failed submit is written to the record as well, so its
                                        // status and message persist.
                                        inv.Success = false;
                                        inv.Status = "Failed";
                                        inv.ErrorMessage = result?.ErrorMessage ?? "Portal submission failed";
                                        EInvoiceRepository.SaveOrUpdate(gstin, inv);
                                    }
                                }
                            }
                            else
                            {
                                inv.ErrorMessage = "No saved government payload found for offline resubmission. Please open and resave bill.";
                                EInvoiceRepository.SaveOrUpdate(gstin, inv);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // As for rows with bill data, a payload that fails to parse or a submit,
                        // QR or save that throws fails this row only, and the batch goes on.
                        item.Status = "Failed";
                        item.ErrorMessage = ex.Message;
                    }
                }

                // This is the shared tail for rows that reached a submit attempt, including
                // failures. It adds one to the progress count and pauses 200 ms before the next
                // row.
                processed++;
                progSync.Value = processed;
                await Task.Delay(200); // Visualization delay
            }

            // The summary counts only rows generated in this run. Already generated and retail
            // rows are included in the total but never in the success figure.
            lblSyncStatus.Text = $"Batch sync completed: {success} of {selectedItems.Count} generated successfully.";
            btnProcessSync.IsEnabled = true;
            // The queue is reloaded after the button is re-enabled and before the final message
            // box is shown.
            LoadQueue();
            MessageBox.Show($"Bulk E-Invoice sync completed!\n\nSuccessfully Generated: {success} Bills", "Sync Finished", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
