using System.Windows;
using EInvoiceEWB.Services;
using EInvoiceEWB.Automation.WebView2;
using EInvoiceEWB.Automation;
using InventoryPlusPlugIn;

namespace EInvoiceEWB.Views
{
    public partial class dlgEInvoiceQueue : Window
    {
    }
}
