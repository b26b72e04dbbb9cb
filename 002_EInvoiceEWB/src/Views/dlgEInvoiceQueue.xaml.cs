/*
 * A WPF dialog that lists the pending e-invoice queue for the configured seller GSTIN and lets the
 * user look up a single invoice or challan by number and date. The constructor stores an optional
 * preloaded bill number, date and document type and binds the grid to one shared collection. When
 * the window loads it fills in default dates, reloads the queue, and, if a bill number was
 * supplied, selects the matching mode and calls PullDocumentDetails. The mode radio buttons
 * relabel the lookup fields, show or hide the sub-supply type picker and enable or disable the
 * sync button.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;
using EInvoiceEWB.Config;
using EInvoiceEWB.Models;
using EInvoiceEWB.Data;

namespace EInvoiceEWB.Views
{
    public partial class dlgEInvoiceQueue : Window
    {
        private readonly string _preloadedBillNo;
        private readonly DateTime? _preloadedBillDate;
        private readonly string _preloadedDocType;
        /// <summary>
        /// The grid is bound to this one instance, so the queue is refreshed by clearing and
        /// refilling it rather than by assigning a new collection.
        /// </summary>
        private ObservableCollection<QueueItemViewModel> _items = new ObservableCollection<QueueItemViewModel>();

        public dlgEInvoiceQueue()
            : this(null, null, "INV")
        {
        }

        public dlgEInvoiceQueue(string billNo, DateTime? billDate = null, string docType = "INV")
        {
            InitializeComponent();
            ConnectEvents();
            _preloadedBillNo = billNo;
            _preloadedBillDate = billDate;
            // A null, empty or blank type becomes "INV"; for example, passing "  " stores "INV".
            _preloadedDocType = string.IsNullOrWhiteSpace(docType) ? "INV" : docType;
            gridQueue.ItemsSource = _items;
            this.Loaded += DlgEInvoiceQueue_Loaded;
        }

        /// <summary>
        /// Order matters here: dates are defaulted before the queue loads, and the preloaded lookup
        /// runs last, after the mode has been switched.
        /// </summary>
        private void DlgEInvoiceQueue_Loaded(object sender, RoutedEventArgs e)
        {
            // Force date pickers to proper default if not set
            if (dpLookupBillDate != null && dpLookupBillDate.SelectedDate == null)
                dpLookupBillDate.SelectedDate = _preloadedBillDate ?? DateTime.Today;

            // The default range covers the last week, for example from seven days before today up
            // to today.
            if (dpFromDate != null && dpFromDate.SelectedDate == null)
                dpFromDate.SelectedDate = DateTime.Today.AddDays(-7);

            if (dpToDate != null && dpToDate.SelectedDate == null)
                dpToDate.SelectedDate = DateTime.Today;
            
            LoadQueue();
            
            if (!string.IsNullOrWhiteSpace(_preloadedBillNo))
            {
                // The comparison ignores case, so "chl" selects challan mode, and any other value
                // falls back to invoice mode.
                if (string.Equals(_preloadedDocType, "CHL", StringComparison.OrdinalIgnoreCase))
                {
                    rbModeChallans.IsChecked = true;
                }
                else
                {
                    rbModeInvoices.IsChecked = true;
                }

                txtLookupBillNo.Text = _preloadedBillNo;
                dpLookupBillDate.SelectedDate = _preloadedBillDate ?? DateTime.Today;
                // The stored type is passed on as given, so a lowercase "chl" reaches
                // PullDocumentDetails unchanged.
                PullDocumentDetails(_preloadedBillNo, _preloadedBillDate ?? DateTime.Today, _preloadedDocType);
            }
        }

        private void rbMode_Checked(object sender, RoutedEventArgs e)
        {
            // WPF can raise Checked while the XAML is still being loaded, before these named
            // elements are assigned, so the handler returns early until the labels exist.
            if (lblLookupDocNo == null || lblLookupDocDate == null) return;
            if (rbModeChallans != null && rbModeChallans.IsChecked == true)
            {
                lblLookupDocNo.Text = "Ref No:";
                lblLookupDocDate.Text = "Ref Date:";
                // In challan mode the sync button is disabled, and it is enabled again only when
                // the invoice mode is selected.
                if (btnProcessSync != null) btnProcessSync.IsEnabled = false;
                if (lblSubSupplyType != null) lblSubSupplyType.Visibility = System.Windows.Visibility.Visible;
                if (cmbSubSupplyType != null) cmbSubSupplyType.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                lblLookupDocNo.Text = "Bill No:";
                lblLookupDocDate.Text = "Date:";
                if (btnProcessSync != null) btnProcessSync.IsEnabled = true;
                if (lblSubSupplyType != null) lblSubSupplyType.Visibility = System.Windows.Visibility.Collapsed;
                if (cmbSubSupplyType != null) cmbSubSupplyType.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        private void LoadQueue()
        {
            // Clearing first stops repeated loads from adding the same entries twice.
            _items.Clear();
            string sellerGstin = EInvoiceSettings.Instance.SellerGstin;
            var pendingEinvoices = EInvoiceRepository.GetPendingQueue(sellerGstin);
            foreach (var result in pendingEinvoices)
            {
                // Every row starts out selected and is tagged "INV", whatever the repository
                // returned.
                _items.Add(new QueueItemViewModel
                {
                    IsSelected = true,
                    DocType = "INV", 
                    BillNo = result.BillNo,
                    GeneratedAt = result.GeneratedAt,
                    BuyerGstin = result.BuyerGstin,
                    TotalInvoiceValue = result.TotalInvoiceValue,
                    Status = result.Status,
                    ErrorMessage = result.ErrorMessage
                });
            }
            lblPendingSummary.Text = $"Queue: {_items.Count} Items";
        }

        private void btnPullBill_Click(object sender, RoutedEventArgs e)
        {
            // A null text value is treated as an empty string, so the blank check below also
            // catches it.
            string billNo = txtLookupBillNo.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(billNo))
            {
                string label = rbModeChallans.IsChecked == true ? "Voucher Reference Number" : "Bill Number";
                MessageBox.Show($"Please enter a {label} to search.", "Notice", MessageBoxButton.OK, MessageBoxImage.Information);
                txtLookupBillNo.Focus();
                return;
            }
            // If no date is picked, today's date is used, the same fallback as the preloaded
            // lookup.
            DateTime dt = dpLookupBillDate.SelectedDate ?? DateTime.Today;
            string docType = rbModeChallans.IsChecked == true ? "CHL" : "INV";
            PullDocumentDetails(billNo, dt, docType);
        }
    }
}
