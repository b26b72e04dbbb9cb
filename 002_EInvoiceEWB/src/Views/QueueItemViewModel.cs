using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using EInvoiceEWB.Services;
using EInvoiceEWB.Automation.WebView2;

namespace EInvoiceEWB.Views
{
    public class QueueItemViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Rows start selected, so a new queue includes every bill unless the user unticks it.
        /// </summary>
        private bool _isSelected = true;
        private string _status = null!;
        private string _errorMessage = null!;
        /// <summary>
        /// Only the selection, status and error message raise change notifications; the other
        /// properties change only when a document is pulled again, which redraws the grid.
        /// </summary>
        public bool IsSelected { get => _isSelected; set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }
        public string BillNo { get; set; } = null!;
        public DateTime GeneratedAt { get; set; }
        public string DocType { get; set; } = "INV";
        public string BuyerGstin { get; set; } = null!;
        public decimal TotalInvoiceValue { get; set; }
        public string Status { get => _status; set { _status = value; OnPropertyChanged(nameof(Status)); } }
        public string ErrorMessage { get => _errorMessage; set { _errorMessage = value; OnPropertyChanged(nameof(ErrorMessage)); } }

        // Raw Data Container
        public dynamic BillData { get; set; } = null!;

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string propName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
    }
}
