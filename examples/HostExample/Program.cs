// Stand-in for the billing host, for trying the E-Invoice / E-Way Bill module; not part of the module.
using System;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Windows;
using InventoryPlusPlugIn;

namespace HostExample
{
    internal static class Program
    {
        /// <summary>
        /// Loads the module through MEF as the host does, answers its events from the sample books
        /// and shows the host window.
        /// </summary>
        [STAThread]
        private static int Main()
        {
            // The module registers on Application.Current and its dispatcher while it starts, so the
            // WPF application must exist before the module is created.
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };

            // Disposing the container at the end disposes the module, which stops its tray icon,
            // heartbeat and portal views.
            using (var container = new CompositionContainer(new DirectoryCatalog(AppDomain.CurrentDomain.BaseDirectory, "EInvoiceEWB.dll")))
            {
                IVisualPlugin plugin = container.GetExportedValues<IVisualPlugin>().FirstOrDefault();
                if (plugin == null)
                {
                    MessageBox.Show("EInvoiceEWB.dll was not found in " + AppDomain.CurrentDomain.BaseDirectory, "Host example", MessageBoxButton.OK, MessageBoxImage.Error);
                    return 1;
                }

                var books = new SampleBooks();
                plugin.RaisePluginEvent += books.OnPluginEvent;
                // Setting Connection starts the module: settings, tray icon, heartbeat and the
                // background portal view. The module only keeps the value; this one is a placeholder.
                plugin.Connection = @"Data Source=(localdb)\MSSQLLocalDB;Initial Catalog=BillingSample;Integrated Security=True";

                return app.Run(new HostWindow(plugin, books));
            }
        }
    }
}
