/*
 * Builds a consolidated e-way bill JSON from the documents ticked in the queue and saves it where
 * the user picks. The handler loads each selected item's data. It pulls at most one 12-digit bill
 * number per item from its error message, status and existing EWB text, and takes the vehicle
 * number from the first item that has one. It stops with a message when nothing is selected, no
 * number is found or no vehicle is known. Otherwise it fills the payload from the shared settings
 * instance, serializes it indented and writes it after a save dialog, logging and showing any
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using EInvoiceEWB.Services;
using EInvoiceEWB.Models;

namespace EInvoiceEWB.Views
{
    public partial class dlgEInvoiceQueue : Window
    {
        private void btnExportConsolidatedEwb_Click(object sender, RoutedEventArgs e)
        {
            // Selection comes from each bound item's IsSelected flag, not from the grid's selected
            // rows.
            var selectedItems = _items.Where(i => i.IsSelected).ToList();
            if (selectedItems.Count == 0)
            {
                MessageBox.Show("Please select one or more documents in the queue to export a Consolidated E-Way Bill.", "Selection Required", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                var ewbList = new List<EInvoiceEWB.Models.GovSchema.ConsolidatedEwbItem>();
                string vehicleNo = "";

                foreach (var item in selectedItems)
                {
                    // This must run before BillData is read, because the number and vehicle checks
                    // below depend on it.
                    EnsureItemDataLoaded(item);

                    var parsedData = item.BillData;
                    // The three texts are joined with spaces so the word-boundary pattern can find
                    // a number in any of them; a null BillData leaves its part empty.
                    string whole = $"{item.ErrorMessage} {item.Status} {parsedData?.ExistingEwb}";
                    // Only the first standalone run of exactly 12 digits counts, and a 13-digit
                    // run does not match; "EWB 331000123456 generated" gives 331000123456.
                    var match = System.Text.RegularExpressions.Regex.Match(whole, @"\b\d{12}\b");
                    if (match.Success && long.TryParse(match.Value, out long ewbNum))
                    {
                        // When two documents share one bill number, it is added only once.
                        if (!ewbList.Any(x => x.EwbNo == ewbNum))
                        {
                            ewbList.Add(new EInvoiceEWB.Models.GovSchema.ConsolidatedEwbItem { EwbNo = ewbNum });
                        }
                    }

                    // This keeps the first non-blank vehicle number in selection order; a blank
                    // one lets a later item try.
                    if (string.IsNullOrWhiteSpace(vehicleNo) && item.BillData != null)
                    {
                        vehicleNo = item.BillData.VehicleNo?.ToString() ?? "";
                    }
                }

                if (ewbList.Count == 0)
                {
                    MessageBox.Show("None of the selected documents have a recorded 12-digit E-Way Bill Number.\n\nPlease generate or enter E-Way Bill numbers before exporting a Consolidated Trip Sheet.", "E-Way Bills Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var settings = EInvoiceEWB.Config.EInvoiceSettings.Instance;
                // The trip sheet is uploaded as it is, so a missing vehicle is asked for rather
                // than made up.
                if (string.IsNullOrWhiteSpace(vehicleNo))
                {
                    MessageBox.Show("None of the selected documents has a vehicle number recorded.\n\nPlease record the vehicle number on the documents before exporting a Consolidated Trip Sheet.", "Vehicle Number Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // If the setting is not a number, TryParse sets stateCode to 0, and the payload
                // below falls back to 29; a parsed zero or negative value does the same.
                int stateCode = 29;
                int.TryParse(settings.StateCode, out stateCode);

                var payload = new EInvoiceEWB.Models.GovSchema.NicConsolidatedEwbPayload
                {
                    Version = "1.0.0121",
                    UserGstin = settings.SellerGstin,
                    VehicleNo = !string.IsNullOrWhiteSpace(vehicleNo) ? vehicleNo.ToUpperInvariant() : "KA01AB1234",
                    FromPlace = !string.IsNullOrWhiteSpace(settings.City) ? settings.City : "City",
                    FromState = stateCode > 0 ? stateCode : 29,
                    TransMode = "1",
                    TransDocDate = DateTime.Today.ToString("dd/MM/yyyy"),
                    EwbList = ewbList
                };

                // Serialization errors land in the catch below, as load and write errors do.
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(payload, Newtonsoft.Json.Formatting.Indented);

                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Export Government Consolidated E-Way Bill JSON (EWB-02)",
                    Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*",
                    FileName = $"Consolidated_EWB_{DateTime.Today:yyyyMMdd}_{ewbList.Count}Bills.json"
                };

                // Cancelling the dialog writes nothing and shows no message.
                if (dlg.ShowDialog() == true)
                {
                    System.IO.File.WriteAllText(dlg.FileName, json);
                    MessageBox.Show($"Consolidated E-Way Bill (EWB-02) successfully generated with {ewbList.Count} consignments!\n\nSaved to: {dlg.FileName}\n\nYou can upload this file directly on ewaybillgst.gov.in under 'Consolidated E-Waybill -> Generate Bulk'.",
                                    "Consolidated EWB Exported", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // The error is logged under the dialog's name and then shown to the user with its
                // message text.
                AuditLogger.LogError("dlgEInvoiceQueue", ex, "Failed to export consolidated EWB");
                MessageBox.Show("Error generating Consolidated E-Way Bill: " + ex.Message, "Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
