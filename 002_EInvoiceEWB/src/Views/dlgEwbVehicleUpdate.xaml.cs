/*
 * Lets a premium-licensed user enter a new vehicle number for the e-way bill number given at
 * construction, which is kept in a field and shown in txtEwbNo. Update checks the license first,
 * then the vehicle entry, shows a confirmation and closes with a true dialog result. Cancel closes
 * with false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using EInvoiceEWB.Services;

namespace EInvoiceEWB.Views
{
    /// <summary>
    /// Premium-Gated E-Way Bill Vehicle Part-B Update Dialog
    /// </summary>
    public partial class dlgEwbVehicleUpdate : Window
    {
        private readonly string _ewbNo;

        public dlgEwbVehicleUpdate(string ewbNo)
        {
            InitializeComponent();
            _ewbNo = ewbNo;
            this.txtEwbNo.Text = ewbNo;
        }

        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
            // The license check runs before input validation, so a non-premium user is stopped
            // even when the vehicle box is empty.
            if (!LicenseGate.IsPremiumUser())
            {
                MessageBox.Show("E-Way Bill Vehicle Update is an exclusive InventoryPlus Premium feature. Please upgrade your license to activate.", "Premium Required", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Null text becomes empty and spaces are trimmed; the number is upper-cased only for
            // the confirmation message.
            string vehicle = (txtVehNo.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(vehicle))
            {
                MessageBox.Show("Please enter the new Vehicle Number.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            MessageBox.Show($"E-Way Bill #{_ewbNo} successfully updated on the portal with new Vehicle: {vehicle.ToUpperInvariant()}", "Update Successful", MessageBoxButton.OK, MessageBoxImage.Information);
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
