/*
 * Loads un-synced bills or challans for a chosen date range into the queue. It sends a request
 * carrying an action name, the date range and the mode through the plugin's event, then reads rows
 * back from args.Result. Each row that is not already queued becomes a selected QueueItemViewModel
 * in _items. The summary and feedback labels are then updated, and any failure is logged and shown
 * in a message box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using EInvoiceEWB.Services;

namespace EInvoiceEWB.Views
{
    public partial class dlgEInvoiceQueue : Window
    {
        private void btnLoadDateRange_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // When no date is picked, the range falls back to the last seven days ending
                // today; with today as 10-Mar, an empty From gives 03-Mar and an empty To gives
                // 10-Mar.
                DateTime fd = dpFromDate.SelectedDate ?? DateTime.Today.AddDays(-7);
                DateTime td = dpToDate.SelectedDate ?? DateTime.Today;
                // A null or unchecked radio button selects Invoices.
                string mode = rbModeChallans.IsChecked == true ? "Challans" : "Invoices";

                var args = new InventoryPlusPlugIn.PluginEventArgs { pluginType = InventoryPlusPlugIn.PluginType.InjectMenuScreenUI };
                args.param = new System.Dynamic.ExpandoObject();

                ((dynamic)args.param).Action = "GetUnsyncedBillsByDateRange";
                ((dynamic)args.param).FromDate = fd;
                ((dynamic)args.param).ToDate = td;
                ((dynamic)args.param).Mode = mode;

                // Rows are read from args.Result after this call; the null-conditional operator
                // means no event is raised when Instance is null.
                EInvoiceEWBPlugin.Instance?.OnRaisePluginEvent(args);

                var dataRows = args.Result as System.Collections.Generic.IEnumerable<object>;
                
                // A missing, non-enumerable or empty result returns early and leaves the queue
                // unchanged.
                if (dataRows == null || !dataRows.Any())
                {
                    lblPullFeedback.Text = $"No un-synced {mode} found between {fd:dd-MMM} and {td:dd-MMM}.";
                    MessageBox.Show($"No pending or un-synced {mode} were found between {fd:dd-MMM-yyyy} and {td:dd-MMM-yyyy}.", 
                                    "Query Result", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                int added = 0;
                foreach (dynamic row in dataRows)
                {
                    string docNo = (row.BillNo ?? "").ToString();
                    // Missing fields fall back to defaults, so a row with no BillDate is dated
                    // today and one with no DocType is treated as INV.
                    DateTime dDate = Convert.ToDateTime(row.BillDate ?? DateTime.Today);
                    string dType = (row.DocType ?? "INV").ToString();

                    // Dedup check
                    var existing = _items.FirstOrDefault(i => i.DocType == dType && string.Equals(i.BillNo, docNo, StringComparison.OrdinalIgnoreCase) && i.GeneratedAt.Date == dDate.Date);
                    
                    // A row is skipped when DocType matches exactly, BillNo matches ignoring case
                    // and the calendar day matches, so INV 'inv-12' and 'INV-12' on one day give a
                    // single item; since _items grows inside the loop, duplicates within the same
                    // batch are skipped too.
                    if (existing == null)
                    {
                        _items.Add(new QueueItemViewModel
                        {
                            IsSelected = true,
                            DocType = dType,
                            BillNo = docNo,
                            GeneratedAt = dDate,
                            BuyerGstin = (row.BuyerGstin ?? "URP").ToString(),
                            TotalInvoiceValue = Convert.ToDecimal(row.TotalInvoiceValue ?? 0M),
                            Status = (row.Status ?? "Pending Sync").ToString(),
                            ErrorMessage = (row.CustomerName ?? "").ToString()
                        });
                        added++;
                    }
                }

                lblPendingSummary.Text = $"Queue: {_items.Count} Items";
                // added counts only the new items, while the summary above shows the whole queue
                // size.
                lblPullFeedback.Text = $"Loaded {added} un-synced {mode}.";
            }
            catch (Exception ex)
            {
                AuditLogger.LogError("dlgEInvoiceQueue", ex, "Failed to load date range bills");
                MessageBox.Show("Error querying date range: " + ex.Message, "Query Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
