/*
 * Records an e-way bill entered by hand for an invoice or delivery challan whose type, number,
 * date and amount are given at construction and shown as a summary line. Save accepts only a
 * 12-digit number, reads both date pickers, and exposes the results through properties that only
 * this class sets, plus a one-line formatted string. Cancel leaves those properties unset.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace EInvoiceEWB.Views
{
    /// <summary>
    /// Manual E-Way Bill (Part-A) Entry Dialog
    /// </summary>
    public partial class dlgManualEwbEntry : Window
    {
        public string DocType { get; }
        public string DocNo { get; }
        public DateTime DocDate { get; }
        public decimal TotalAmount { get; }

        public string EwbNumber { get; private set; }
        public DateTime EwbDate { get; private set; }
        public DateTime ValidUntil { get; private set; }
        public string VehicleNote { get; private set; }

        /// <summary>
        /// Leaves out the note part when the vehicle note is null or blank; the validity time is
        /// shown as day-month-year with a 24-hour clock.
        /// </summary>
        public string EwbDetailsFormatted
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(VehicleNote))
                {
                    return $"E-Way Bill No: {EwbNumber} | Valid Until: {ValidUntil:dd-MM-yyyy HH:mm} | Note: {VehicleNote}";
                }
                return $"E-Way Bill No: {EwbNumber} | Valid Until: {ValidUntil:dd-MM-yyyy HH:mm}";
            }
        }

        public dlgManualEwbEntry(string docType, string docNo, DateTime docDate, decimal totalAmount)
        {
            InitializeComponent();

            // A null type defaults to INV and a null number to empty; only CHL is labelled as a
            // delivery challan, and any other type is labelled as an invoice.
            DocType = docType ?? "INV";
            DocNo = docNo ?? "";
            DocDate = docDate;
            TotalAmount = totalAmount;

            string docLabel = DocType == "CHL" ? "Delivery Challan" : "Invoice";
            lblDocSummary.Text = $"{docLabel} #{DocNo} | Date: {DocDate:dd-MMM-yyyy} | Amount: ₹{TotalAmount:N2}";

            dpEwbDate.SelectedDate = DateTime.Today;
            // Validity defaults to the day after the bill date.
            dpValidUntil.SelectedDate = DateTime.Today.AddDays(1);

            this.Loaded += (s, e) => txtEwbNo.Focus();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            string inputEwb = txtEwbNo.Text?.Trim() ?? "";

            // Accepts exactly 12 plain digits: no sign, spaces or separators.
            if (string.IsNullOrWhiteSpace(inputEwb) || inputEwb.Length != 12 || !long.TryParse(inputEwb, NumberStyles.None, CultureInfo.InvariantCulture, out _))
            {
                System.Windows.MessageBox.Show("Please enter a valid 12-digit numeric E-Way Bill Number.", "Validation Notice", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtEwbNo.Focus();
                return;
            }

            EwbNumber = inputEwb;
            // An empty picker falls back to today, matching the constructor default.
            EwbDate = dpEwbDate.SelectedDate ?? DateTime.Today;

            DateTime untilDate = dpValidUntil.SelectedDate ?? DateTime.Today.AddDays(1);
            // Validity runs to the end of the chosen day: the time part is dropped first, so a
            // picked day becomes that same day at 23:59.
            ValidUntil = untilDate.Date.AddHours(23).AddMinutes(59);

            // Can be null when the box text is null, and EwbDetailsFormatted then leaves the note
            // out.
            VehicleNote = txtVehicleNote.Text?.Trim();

            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
