/*
 * Imports a batch response file from the government portal and passes each recognized document's
 * IRN, acknowledgement, signed QR and e-way bill details to the host application. The import
 * handler tries the file's content as JSON first, either a top-level array or an object holding an
 * array under one of several keys. When the content is not JSON, it falls back to delimited text
 * lines. Each accepted record raises a plugin event through the plugin singleton and updates the
 * queue row with the same bill number, if there is one. The count of accepted records decides
 * which closing message is shown, and other failures are logged and reported.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;

namespace EInvoiceEWB.Views
{
    /// <summary>
    /// Interaction logic for dlgEInvoiceQueue.xaml
    /// </summary>
    public partial class dlgEInvoiceQueue : Window
    {
        /// <summary>
        /// Works as a user-started import with no return value: results reach the host only through
        /// plugin events, and the user sees them through the queue rows, the feedback label and a
        /// message box.
        /// </summary>
        private void btnImportBulkResponse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The file extension does not pick the parser; the content does, so a .txt file
                // holding JSON is still read as JSON.
                var ofd = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Select Government Portal Batch Response File",
                    Filter = "Government Response Files (*.json;*.csv;*.txt)|*.json;*.csv;*.txt|All Files (*.*)|*.*"
                };

                // ShowDialog returns a nullable bool, and only true goes on, so cancelling the
                // dialog ends the handler silently.
                if (ofd.ShowDialog() == true)
                {
                    string filePath = ofd.FileName;
                    // The whole file is read into memory here; the text fallback reads the same
                    // file a second time, line by line.
                    string content = File.ReadAllText(filePath);
                    int matchCount = 0;

                    // Try parsing as JSON Array first (common bulk JSON response)
                    try
                    {
                        // JToken.Parse throws on content that is not JSON, which sends the file to
                        // the line-based parser in the catch block below; any other error goes to
                        // the outer catch and is shown.
                        var jsonToken = JToken.Parse(content);
                        JArray resultsArray = null;

                        if (jsonToken is JArray jsonArray)
                        {
                            resultsArray = jsonArray;
                        }
                        else if (jsonToken is JObject jsonObj)
                        {
                            // The first of these keys that holds an array wins, in this order. A
                            // key holding an object or a string gives null through the as cast,
                            // and the next key is tried. If no key matches, or the JSON is a plain
                            // value, resultsArray stays null and the warning below is shown.
                            resultsArray = (jsonObj["data"] as JArray) ??
                                           (jsonObj["info"] as JArray) ??
                                           (jsonObj["results"] as JArray) ??
                                           (jsonObj["itemList"] as JArray);
                        }

                        if (resultsArray != null && resultsArray.Count > 0)
                        {
                            foreach (var item in resultsArray)
                            {
                                // Each field is looked up under several spellings, and the first
                                // key present wins. A missing key gives a null token, which casts
                                // to a null string, so the chain falls through to the next
                                // spelling.
                                string docNo = (string)item["docNo"] ?? (string)item["DocNo"] ?? (string)item["billNo"] ?? (string)item["BillNo"] ?? (string)item["doc_no"] ?? "";
                                string irn = (string)item["irn"] ?? (string)item["Irn"] ?? (string)item["IRN"] ?? "";
                                string ackNo = (string)item["ackNo"] ?? (string)item["AckNo"] ?? (string)item["ack_no"] ?? "";
                                string ackDate = (string)item["ackDt"] ?? (string)item["AckDt"] ?? (string)item["ack_date"] ?? DateTime.Now.ToString("dd-MM-yyyy HH:mm");
                                string qrCode = (string)item["signedQRCode"] ?? (string)item["SignedQRCode"] ?? (string)item["qr_code"] ?? "";
                                string ewbNo = (string)item["ewbNo"] ?? (string)item["EwbNo"] ?? (string)item["ewb_no"] ?? "";
                                // The validity is read under its usual keys first; when no validity
                                // is given, it defaults to one day after the import time.
                                string ewbValidUntil = (string)item["ewbValidUntil"] ?? (string)item["ewbValidTill"] ?? (string)item["EwbValidTill"] ?? (string)item["validUpto"] ?? (string)item["ewbDt"] ?? (string)item["EwbDt"] ?? DateTime.Now.AddDays(1).ToString("dd-MM-yyyy HH:mm");

                                // A record is used only when it has a document number and at least
                                // one of an IRN or an e-way bill number. For example,
                                // {docNo:"INV1", ewbNo:"123"} is used, but {docNo:"INV1",
                                // ackNo:"9"} is skipped and not counted.
                                if (!string.IsNullOrWhiteSpace(docNo) && (!string.IsNullOrWhiteSpace(irn) || !string.IsNullOrWhiteSpace(ewbNo)))
                                {
                                    // Without an acknowledgement number the acknowledgement text
                                    // stays empty, so the default date is then not sent.
                                    string ackInfo = !string.IsNullOrWhiteSpace(ackNo) ? $"Ack No: {ackNo} | Date: {ackDate}" : "";
                                    string ewbInfo = !string.IsNullOrWhiteSpace(ewbNo) ? $"E-Way Bill No: {ewbNo} | Valid Until: {ewbValidUntil}" : "";

                                    // Update host application through the plugin event
                                    var evtArgs = new InventoryPlusPlugIn.PluginEventArgs
                                    {
                                        pluginType = InventoryPlusPlugIn.PluginType.READONLY,
                                        param = new System.Dynamic.ExpandoObject()
                                    };

                                    dynamic parameters = evtArgs.param;
                                    // As in the text path, the mode radio button picks the host
                                    // action and the number goes as both BillNo and RefNo.
                                    parameters.Action = rbModeChallans.IsChecked == true ? "UpdateChallanEwbDetails" : "UpdateBillEInvoiceDetails";
                                    parameters.BillNo = docNo;
                                    parameters.RefNo = docNo;
                                    // The bill and reference dates sent to the host are today's
                                    // date, not dates from the response file.
                                    parameters.BillDate = DateTime.Today;
                                    parameters.RefDate = DateTime.Today;
                                    parameters.Irn = irn;
                                    parameters.AckNoDate = ackInfo;
                                    parameters.SignedQr = qrCode;
                                    parameters.EwbDetails = ewbInfo;

                                    // If no plugin instance exists, no event is raised, but the
                                    // queue row is still updated and the record is still counted.
                                    EInvoiceEWBPlugin.Instance?.OnRaisePluginEvent(evtArgs);

                                    // Update UI model
                                    var uiItem = _items.FirstOrDefault(i => string.Equals(i.BillNo, docNo, StringComparison.OrdinalIgnoreCase));
                                    // The lookup above matches bill numbers while ignoring case
                                    // and updates only the first matching row.
                                    if (uiItem != null)
                                    {
                                        uiItem.Status = "Imported / Active";
                                        // The message shows the e-way bill text when there is one,
                                        // otherwise the IRN cut to 16 characters plus "...".
                                        // Math.Min keeps Substring from throwing on an IRN shorter
                                        // than 16 characters, which is then shown whole.
                                        uiItem.ErrorMessage = !string.IsNullOrWhiteSpace(ewbInfo) ? ewbInfo : (!string.IsNullOrWhiteSpace(irn) ? $"IRN: {irn.Substring(0, Math.Min(irn.Length, 16))}..." : "Updated");
                                    }

                                    // The count is of records sent to the host, whether or not a
                                    // queue row matched.
                                    matchCount++;
                                }
                            }
                        }
                    }
                    catch (Newtonsoft.Json.JsonReaderException)
                    {
                        // Fallback to Tab/CSV separated text parsing
                        var lines = File.ReadAllLines(filePath);
                        foreach (string line in lines)
                        {
                            if (string.IsNullOrWhiteSpace(line)) continue;
                            // Comma, tab and pipe all count as separators. The first field is the
                            // document number and the second is the e-way bill number; any later
                            // fields are ignored.
                            var parts = line.Split(new[] { ',', '\t', '|' });
                            if (parts.Length >= 2)
                            {
                                string docNo = parts[0].Trim().Trim('"');
                                string ewbNo = parts[1].Trim().Trim('"');
                                // Only a second field of exactly 12 characters that parses as a
                                // long is accepted. For example, "INV-7,123456789012" is accepted,
                                // while a header line such as "DocNo,EwbNo" fails the test and is
                                // skipped.
                                if (long.TryParse(ewbNo, out _) && ewbNo.Length == 12)
                                {
                                    // The validity is built from midnight today plus one day, so
                                    // its time always shows 00:00, unlike the JSON path, which
                                    // builds it from the current time.
                                    string ewbInfo = $"E-Way Bill No: {ewbNo} | Valid Until: {DateTime.Today.AddDays(1):dd-MM-yyyy HH:mm}";
                                    
                                    var evtArgs = new InventoryPlusPlugIn.PluginEventArgs
                                    {
                                        pluginType = InventoryPlusPlugIn.PluginType.READONLY,
                                        param = new System.Dynamic.ExpandoObject()
                                    };

                                    dynamic parameters = evtArgs.param;
                                    // The mode radio button picks the host action here, as in the
                                    // JSON path.
                                    parameters.Action = rbModeChallans.IsChecked == true ? "UpdateChallanEwbDetails" : "UpdateBillEInvoiceDetails";
                                    parameters.BillNo = docNo;
                                    parameters.RefNo = docNo;
                                    parameters.BillDate = DateTime.Today;
                                    parameters.RefDate = DateTime.Today;
                                    // Text lines carry only e-way bill numbers, so the e-invoice
                                    // fields are sent empty.
                                    parameters.Irn = "";
                                    parameters.AckNoDate = "";
                                    parameters.SignedQr = "";
                                    parameters.EwbDetails = ewbInfo;

                                    EInvoiceEWBPlugin.Instance?.OnRaisePluginEvent(evtArgs);

                                    var uiItem = _items.FirstOrDefault(i => string.Equals(i.BillNo, docNo, StringComparison.OrdinalIgnoreCase));
                                    if (uiItem != null)
                                    {
                                        uiItem.Status = "Imported / Active";
                                        uiItem.ErrorMessage = ewbInfo;
                                    }
                                    matchCount++;
                                }
                            }
                        }
                    }

                    // A count of zero covers files that held no usable records, including JSON
                    // with no array under the known keys.
                    if (matchCount > 0)
                    {
                        lblPullFeedback.Text = $"Imported batch response: {matchCount} documents updated.";
                        System.Windows.MessageBox.Show($"Batch response successfully processed!\n\nUpdated {matchCount} document(s) with IRN / E-Way Bill numbers.", "Bulk Import Finished", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("Could not find any matching document numbers or IRN/EWB data in the selected response file.", "Notice", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                // File read errors and any error other than a JSON reader error end up here.
                // Events already raised and rows already updated before the error remain as they
                // are.
                EInvoiceEWB.Services.AuditLogger.LogError("dlgEInvoiceQueue", ex, "Failed to import bulk response file");
                System.Windows.MessageBox.Show($"Error importing bulk response: {ex.Message}", "Import Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
