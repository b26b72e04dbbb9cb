// Stand-in for the billing host, for trying the E-Invoice / E-Way Bill module; not part of the module.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using InventoryPlusPlugIn;

namespace HostExample
{
    /// <summary>
    /// The host's main window: the module's settings view, and buttons that call the module the
    /// way the billing screens do, all on the sample B2B bill.
    /// </summary>
    internal class HostWindow : Window
    {
        private readonly IVisualPlugin _plugin;
        private readonly SampleBooks _books;
        private readonly WrapPanel _buttons = new WrapPanel { Margin = new Thickness(8, 8, 8, 0) };
        private readonly TextBox _output = new TextBox
        {
            IsReadOnly = true,
            Height = 140,
            Margin = new Thickness(8),
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        public HostWindow(IVisualPlugin plugin, SampleBooks books)
        {
            _plugin = plugin;
            _books = books;
            Title = "Billing host example - " + plugin.Name;
            Width = 1000;
            Height = 760;

            AddButton("Save sample B2B bill", SaveSampleBill_Click);
            AddButton("Edit pre-check", EditPreCheck_Click);
            AddButton("Delete pre-check", DeletePreCheck_Click);
            AddButton("Read record", ReadRecord_Click);
            AddButton("Open queue for bill", OpenQueue_Click);
            AddButton("Settings window", (s, e) => _plugin.Proc());

            var note = new TextBlock
            {
                Margin = new Thickness(8, 4, 8, 8),
                TextWrapping = TextWrapping.Wrap,
                Text = $"Sample documents dated today: bill {SampleBooks.B2bBillNo} (B2B), bill {SampleBooks.B2cBillNo} (B2C), "
                    + $"challan {SampleBooks.ChallanNo}. The buttons act on {SampleBooks.B2bBillNo}; pull the others in the queue."
            };

            var top = new StackPanel();
            top.Children.Add(_buttons);
            top.Children.Add(note);

            var dock = new DockPanel();
            DockPanel.SetDock(top, Dock.Top);
            DockPanel.SetDock(_output, Dock.Bottom);
            dock.Children.Add(top);
            dock.Children.Add(_output);
            // The last child fills the rest of the window.
            dock.Children.Add(new ScrollViewer { Content = _plugin.GetView(), VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = dock;
        }

        private void SaveSampleBill_Click(object sender, RoutedEventArgs e)
        {
            var values = CallFunc("SaveBill");
            Report("SaveBill", values, "Success", "Irn", "AckNoDate", "EwbDetails", "ErrorMessage");
            // Like the host, keep what the module generated on the bill.
            if (SampleBooks.Read(values, "Success") is bool success && success)
            {
                _books.ApplyBillUpdate(values);
            }
        }

        private void EditPreCheck_Click(object sender, RoutedEventArgs e)
        {
            Report("EditBillPreCheck", CallFunc("EditBillPreCheck"), "CanEdit");
        }

        private void DeletePreCheck_Click(object sender, RoutedEventArgs e)
        {
            Report("DeleteBillPreCheck", CallFunc("DeleteBillPreCheck"), "CanDelete");
        }

        private void ReadRecord_Click(object sender, RoutedEventArgs e)
        {
            Report("GetEInvoiceRecord", CallFunc("GetEInvoiceRecord"), "Found", "Irn", "AckNoDate", "EwbDetails");
        }

        private void OpenQueue_Click(object sender, RoutedEventArgs e)
        {
            // Shows the queue dialog modally with the bill preloaded; the module returns null.
            _plugin.GetView(_books.NewBillParam("OpenQueueForBill", SampleBooks.B2bBillNo));
        }

        /// <summary>
        /// Calls plugin.Func with the sample bill, on the UI thread as the billing screens do, and
        /// returns the same values, which now hold the module's answers.
        /// </summary>
        private IDictionary<string, object> CallFunc(string action)
        {
            ExpandoObject param = _books.NewBillParam(action, SampleBooks.B2bBillNo);
            _plugin.Func(param);
            return param;
        }

        /// <summary>
        /// Writes the named answers; a member the module did not set shows as "(not set)".
        /// </summary>
        private void Report(string action, IDictionary<string, object> values, params string[] names)
        {
            var parts = names.Select(n => values.TryGetValue(n, out object v) ? $"{n} = {v}" : $"{n} (not set)");
            _output.AppendText($"{DateTime.Now:HH:mm:ss} {action}: {string.Join("; ", parts)}{Environment.NewLine}");
            _output.ScrollToEnd();
        }

        private void AddButton(string text, RoutedEventHandler click)
        {
            var button = new Button { Content = text, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(10, 4, 10, 4) };
            button.Click += click;
            _buttons.Children.Add(button);
        }
    }
}
