/*
 * Fetches one challan or bill from the host application through a plugin event and adds it to, or
 * refreshes it in, the dialog's queue grid. A request object is built with an action name and
 * reference fields, raised through EInvoiceEWBPlugin.Instance, and the host's answer is read back
 * from Result as a dynamic object. A null answer shows a not-found warning and leaves the queue
 * untouched. Otherwise a status and a note are derived; a row with the same type, number and date
 * is then updated in place, or else a new selected row is put at the top of _items.
 */
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;

namespace EInvoiceEWB.Views
{
    public partial class dlgEInvoiceQueue : Window
    {
        /// <summary>
        /// A docType of "CHL" in any letter case takes the challan path; every other value, null
        /// included, is treated as a bill and queued as "INV".
        /// </summary>
        private void PullDocumentDetails(string docNo, DateTime docDate, string docType)
        {
            try
            {
                if (string.Equals(docType, "CHL", StringComparison.OrdinalIgnoreCase))
                {
                    // Pull Challan
                    var pluginEvtArgs = new InventoryPlusPlugIn.PluginEventArgs { pluginType = InventoryPlusPlugIn.PluginType.ExtendedForm, param = new System.Dynamic.ExpandoObject() };
                    // The challan query is keyed by RefNo and RefDate, while the bill query below
                    // uses BillNo and BillDate, so the member names must match what the host reads
                    // for each action.
                    pluginEvtArgs.param.Action = "GetChallanDetails";
                    pluginEvtArgs.param.RefNo = docNo;
                    pluginEvtArgs.param.RefDate = docDate;
                    // The null-conditional call raises nothing when no plugin instance exists;
                    // Result is then read from the fresh args object as it stands.
                    EInvoiceEWBPlugin.Instance?.OnRaisePluginEvent(pluginEvtArgs);

                    var challanData = pluginEvtArgs.Result;
                    if (challanData == null)
                    {
                        lblPullFeedback.Text = $"Challan #{docNo} not found for {docDate:dd-MMM-yyyy}.";
                        MessageBox.Show($"Challan #{docNo} was not found for date {docDate:dd-MMM-yyyy}.\n\nPlease verify the reference number and date.", "Challan Not Found", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // The challan value is the sum of qty × rate over its items, with a missing
                    // qty or rate counted as 0; for example, 3 × 100 plus 2 × 50.5 gives 401.
                    decimal subTotal = 0;
                    if (challanData.Items != null)
                    {
                        foreach (var item in challanData.Items)
                        {
                            // An item whose qty or rate cannot be converted to decimal is skipped
                            // silently, so the total just leaves it out instead of failing the
                            // whole pull.
                            try
                            {
                                decimal qty = Convert.ToDecimal(item.qty ?? 0);
                                decimal rate = Convert.ToDecimal(item.rate ?? 0);
                                subTotal += (qty * rate);
                            }
                            catch { }
                        }
                    }

                    // A row matches on type, on document number ignoring case, and on calendar
                    // date ignoring time, so "ch-12" and "CH-12" pulled for the same day are
                    // treated as one row.
                    var existingQueueItem = _items.FirstOrDefault(i => i.DocType == "CHL" && string.Equals(i.BillNo, docNo, StringComparison.OrdinalIgnoreCase) && i.GeneratedAt.Date == docDate.Date);
                    string existingEwb = (string)(challanData.ExistingEwb?.ToString() ?? "");
                    // A non-blank existing EWB marks the challan as recorded and puts the EWB
                    // number in the note column; otherwise the note names the receiving trader and
                    // city.
                    string challanStatus = !string.IsNullOrWhiteSpace(existingEwb) ? "EWB Recorded" : "Challan - E-Way Bill Required";
                    string deliveryPoint = !string.IsNullOrWhiteSpace(existingEwb) ? existingEwb : $"To: {challanData.ToTrdName} ({challanData.ToCity})";

                    // On reload the selection, data, buyer, value, status and note are all taken
                    // from the document as it stands now, so an edited challan is exported as
                    // edited.
                    if (existingQueueItem != null)
                    {
                        existingQueueItem.IsSelected = true;
                        existingQueueItem.BillData = challanData;
                        // Only a null GSTIN becomes "URP" on this path; an empty string stays
                        // empty, whereas the bill path maps blanks to "URP" too.
                        existingQueueItem.BuyerGstin = (string)(challanData.ToGstin?.ToString() ?? "URP");
                        existingQueueItem.TotalInvoiceValue = subTotal;
                        existingQueueItem.Status = challanStatus;
                        // ErrorMessage carries the note text shown for the row, not only errors.
                        existingQueueItem.ErrorMessage = deliveryPoint;
                        
                        lblPullFeedback.Text = $"Challan #{docNo} reloaded.";
                        // Buyer and value raise no change notice, so the rows are redrawn.
                        gridQueue.Items.Refresh();
                        gridQueue.SelectedItem = existingQueueItem;
                        // Returning here skips the queue count and "loaded" text below, since
                        // reloading leaves the number of rows unchanged.
                        return;
                    }
                    else
                    {
                        var challanQueueItem = new QueueItemViewModel
                        {
                            IsSelected = true,
                            DocType = "CHL",
                            BillNo = docNo,
                            GeneratedAt = docDate,
                            BuyerGstin = (string)(challanData.ToGstin?.ToString() ?? "URP"),
                            TotalInvoiceValue = subTotal,
                            Status = challanStatus,
                            ErrorMessage = deliveryPoint,
                            BillData = challanData
                        };
                        // Inserting at index 0 keeps the most recently pulled document at the top
                        // of the grid.
                        _items.Insert(0, challanQueueItem);
                        gridQueue.SelectedItem = challanQueueItem;
                    }

                    lblPendingSummary.Text = $"Queue: {_items.Count} Items";
                    lblPullFeedback.Text = $"Challan #{docNo} (₹{subTotal:N2}) loaded.";
                }
                else
                {
                    var pluginEvtArgs = new InventoryPlusPlugIn.PluginEventArgs { pluginType = InventoryPlusPlugIn.PluginType.ExtendedForm, param = new System.Dynamic.ExpandoObject() };
                    pluginEvtArgs.param.Action = "GetBillDetails";
                    pluginEvtArgs.param.BillNo = docNo;
                    pluginEvtArgs.param.BillDate = docDate;
                    EInvoiceEWBPlugin.Instance?.OnRaisePluginEvent(pluginEvtArgs);

                    var billData = pluginEvtArgs.Result;
                    if (billData == null)
                    {
                        lblPullFeedback.Text = $"Bill #{docNo} not found for {docDate:dd-MMM-yyyy}.";
                        MessageBox.Show($"Bill #{docNo} was not found for date {docDate:dd-MMM-yyyy}.\n\nPlease check the bill number and date.", "Bill Not Found", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    string gstin = (string)(billData.BuyerGstin?.ToString() ?? "");
                    // A null TotalAmount is taken as 0, which puts an unregistered buyer in the
                    // under-threshold retail branch.
                    decimal billAmt = Convert.ToDecimal(billData.TotalAmount ?? 0);
                    // A blank GSTIN or the literal "URP" in any case marks the buyer as
                    // unregistered, which routes the bill to the E-Way Bill rules instead of IRN
                    // generation.
                    bool isUrp = string.IsNullOrWhiteSpace(gstin) || string.Equals(gstin, "URP", StringComparison.OrdinalIgnoreCase);
                    string existingIrn = (string)(billData.ExistingIrn?.ToString() ?? "");
                    string existingEwb = (string)(billData.ExistingEwb?.ToString() ?? "");

                    string status, note;
                    if (isUrp)
                    {
                        // The limit is inclusive: a retail bill of 50,000.00 needs an E-Way Bill
                        // unless one is already recorded, while 49,999.99 is marked optional.
                        if (billAmt >= 50000m)
                        {
                            status = string.IsNullOrWhiteSpace(existingEwb) ? "B2C - E-Way Bill Required" : "EWB Recorded";
                            note = string.IsNullOrWhiteSpace(existingEwb) ? $"Retail Sale (₹{billAmt:N2}) >= ₹50,000. Export JSON or open Assistant." : existingEwb;
                        }
                        else
                        {
                            status = "B2C Retail (< ₹50k)";
                            note = $"Retail Sale (₹{billAmt:N2}) - E-Way Bill optional under ₹50,000 threshold.";
                        }
                    }
                    else
                    {
                        // For a registered buyer, an IRN already held by the host means the
                        // document is marked as generated instead of ready.
                        if (!string.IsNullOrWhiteSpace(existingIrn))
                        {
                            status = "Already Generated";
                            // Only the first 16 characters of the IRN are shown, followed by
                            // "..."; a shorter IRN is shown whole, still with "..." after it.
                            note = "IRN: " + existingIrn.Substring(0, Math.Min(existingIrn.Length, 16)) + "...";
                        }
                        else
                        {
                            status = "Ready to Generate";
                            note = $"Buyer: {billData.BuyerLegalName}";
                        }
                    }

                    // Uses the same type, number and date match as the challan path, restricted to
                    // "INV" rows.
                    var existingQueueItem = _items.FirstOrDefault(i => i.DocType == "INV" && string.Equals(i.BillNo, docNo, StringComparison.OrdinalIgnoreCase) && i.GeneratedAt.Date == docDate.Date);
                    
                    if (existingQueueItem != null)
                    {
                        // Refresh the existing item with the bill as it stands now, so an edited
                        // bill is sent with its new value and buyer
                        existingQueueItem.IsSelected = true;
                        existingQueueItem.BillData = billData;
                        // Blank GSTINs are stored as "URP" so the grid shows the same marker that
                        // the isUrp test accepts.
                        existingQueueItem.BuyerGstin = string.IsNullOrWhiteSpace(gstin) ? "URP" : gstin;
                        existingQueueItem.TotalInvoiceValue = billAmt;
                        existingQueueItem.Status = status;
                        existingQueueItem.ErrorMessage = note;
                        
                        lblPullFeedback.Text = $"Bill #{docNo} reloaded.";
                        // Buyer and value raise no change notice, so the rows are redrawn.
                        gridQueue.Items.Refresh();
                        gridQueue.SelectedItem = existingQueueItem;
                    }
                    else
                    {
                        // Add to queue
                        var queueItem = new QueueItemViewModel
                        {
                            IsSelected = true,
                            DocType = "INV",
                            BillNo = docNo,
                            GeneratedAt = docDate,
                            BuyerGstin = string.IsNullOrWhiteSpace(gstin) ? "URP" : gstin,
                            TotalInvoiceValue = billAmt,
                            Status = status,
                            ErrorMessage = note,
                            BillData = billData
                        };

                        _items.Insert(0, queueItem);
                        gridQueue.SelectedItem = queueItem;

                        // The count and the "loaded" text are updated only when a new row was
                        // added.
                        lblPendingSummary.Text = $"Queue: {_items.Count} Items";
                        lblPullFeedback.Text = $"Bill #{docNo} (₹{billAmt:N2}) loaded.";
                    }
                }
            }
            catch (Exception ex)
            {
                // This also catches binder errors raised when the host's result lacks a member
                // read above, so a malformed answer is logged and reported without closing the
                // dialog.
                EInvoiceEWB.Services.AuditLogger.LogError("dlgEInvoiceQueue", ex, "Failed to pull document details");
                lblPullFeedback.Text = $"Error pulling document: {ex.Message}";
                MessageBox.Show($"An error occurred while pulling document details: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
