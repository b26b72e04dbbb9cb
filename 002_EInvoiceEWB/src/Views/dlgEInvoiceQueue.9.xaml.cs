/*
 * Wires the queue dialog's button Click events and both mode radio buttons' Checked events to
 * their handlers in one place.
 */
using System.Windows;

namespace EInvoiceEWB.Views
{
    public partial class dlgEInvoiceQueue : Window
    {
        /// <summary>
        /// Each call adds another subscription, so calling this twice makes every handler run twice
        /// per click.
        /// </summary>
        private void ConnectEvents()
        {
            btnRefresh.Click += btnRefresh_Click;
            // Both radio buttons share one handler, and Checked fires only for the newly checked
            // button.
            rbModeInvoices.Checked += rbMode_Checked;
            rbModeChallans.Checked += rbMode_Checked;
            btnPullBill.Click += btnPullBill_Click;
            btnLoadDateRange.Click += btnLoadDateRange_Click;
            btnSelectAll.Click += btnSelectAll_Click;
            btnUnselectAll.Click += btnUnselectAll_Click;
            btnExportEwbJson.Click += btnExportEwbJson_Click;
            btnExportConsolidatedEwb.Click += btnExportConsolidatedEwb_Click;
            btnImportBulkResponse.Click += btnImportBulkResponse_Click;
            btnOpenEwbAssistant.Click += btnOpenEwbAssistant_Click;
            btnEnterManualEwb.Click += btnEnterManualEwb_Click;
            btnProcessSync.Click += btnProcessSync_Click;
            btnClose.Click += btnClose_Click;
        }
    }
}
