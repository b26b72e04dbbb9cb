/*
 * Defines the contract between a host and its visual plug-ins. The interface exposes a name,
 * connection, image bytes, the kinds of plug-in supported, entry points and views, and an event
 * whose arguments carry a kind, a dynamic parameter and a dynamic result. The interface also
 * requires property-change notification and disposal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace InventoryPlusPlugIn
{
    public class PluginEventArgs : EventArgs
    {
        public PluginType pluginType { get; set; }
        public dynamic param { get; set; }
        /// <summary>
        /// Result has a setter, so a handler can write a value back into the same arguments object
        /// the raiser passed.
        /// </summary>
        public dynamic Result { get; set; }
    }
    public interface IVisualPlugin : INotifyPropertyChanged, IDisposable
    {
        string Name { get; }
        string Connection { get; set; }
        byte[] image { get; }
        /// <summary>
        /// Holds PluginType values, so a single plug-in can declare more than one kind.
        /// </summary>
        List<PluginType> Extention { get; }
        void Proc();
        void Func(object paramIn);
        object GetView();
        object GetView(object paramIn);
        object param { get; set; }
        int Permission { get; }
        event EventHandler<PluginEventArgs> RaisePluginEvent;

    }
    public enum PluginType
    {
        ReportPluginDropDown,
        InventoryReportBig,
        InventoryReportSmall,
        AccountingReportBig,
        AccountingReportSmall,
        SMSPlugin,
        PoleDisplayPlugin,
        Retailer,
        SalesExportForPurchaseImport,
        SalesExport,
        MainOthers,
        RestaurantBooking,
        AmazonSMS,
        WeighingScale,
        WhatsApp,
        MobileScanner,
        PaymentTerminal,
        OmnichannelSync,
        RfidJewellery,
        EInvoiceEWB,
        Hook,
        ImpExp,
        ExtendedForm,
        GetCustomEntity,
        InjectMenuScreenUI,
        EWBOperationDetails,
        READONLY,
        Notify
    }
}
