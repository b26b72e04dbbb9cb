/*
 * Picks the queue row a dialog action should act on and loads that row's bill data on demand by
 * raising a plugin event. GetTargetItem yields the item, and EnsureItemDataLoaded fetches its
 * details once and stores them on the item.
 */
using EInvoiceEWB.Services;
using InventoryPlusPlugIn;
using Microsoft.Win32;
using System;
using System.Dynamic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace EInvoiceEWB.Views
{
    public partial class dlgEInvoiceQueue : Window
    {
        /// <summary>
        /// Prefers the grid's highlighted row, then the first checked item, and returns null when
        /// neither exists, so callers must handle null.
        /// </summary>
        private QueueItemViewModel GetTargetItem()
        {
            if (gridQueue.SelectedItem is QueueItemViewModel sel) return sel;
            var checked_ = _items.FirstOrDefault(i => i.IsSelected);
            if (checked_ != null) return checked_;
            return null;
        }

        private void EnsureItemDataLoaded(QueueItemViewModel item)
        {
            // A non-null BillData skips the host request, so loaded data is reused.
            if (item.BillData != null) return;
            // "CHL" items request challan details keyed by RefNo and RefDate; every other DocType
            // requests bill details keyed by BillNo and BillDate.
            if (item.DocType == "CHL")
            {
                PluginEventArgs args = new PluginEventArgs
                {
                    pluginType = PluginType.GetCustomEntity,
                    @param = new ExpandoObject()
                };
                args.param.Action = "GetChallanDetails";
                args.param.RefNo = item.BillNo;
                args.param.RefDate = item.GeneratedAt;
                EInvoiceEWBPlugin.Instance?.OnRaisePluginEvent(args);
                item.BillData = args.Result;
            }
            else
            {
                PluginEventArgs args = new PluginEventArgs
                {
                    pluginType = PluginType.GetCustomEntity,
                    @param = new ExpandoObject()
                };
                args.param.Action = "GetBillDetails";
                args.param.BillNo = item.BillNo;
                args.param.BillDate = item.GeneratedAt;
                EInvoiceEWBPlugin.Instance?.OnRaisePluginEvent(args);
                item.BillData = args.Result;
            }
        }
    }
}
