/*
 * Exported through MEF as the host's visual plugin, this class runs one-time static startup on its
 * first construction or on a Connection assignment. Startup loads settings, schedules a delayed
 * cleanup and WebView2 warm-up, creates the tray manager, starts the session heartbeat and
 * registers shutdown on application and process exit. The host calls Func with a dynamic parameter
 * object whose Action string selects bill save, edit or delete pre-check, or record lookup, and
 * results are written back onto that same object. GetView returns the settings control or shows a
 * modal queue dialog, and Shutdown releases the shared static services.
 */
using InventoryPlusPlugIn;
using EInvoiceEWB.Services;
using EInvoiceEWB.Config;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Windows;

namespace EInvoiceEWB
{
    [Export(typeof(IVisualPlugin))]
    public class EInvoiceEWBPlugin : INotifyPropertyChanged, IVisualPlugin, IDisposable
    {
        /// <summary>
        /// The lock and both flags are static, so every instance shares one initialization state,
        /// and the lock keeps concurrent constructors from running startup twice.
        /// </summary>
        private static readonly object _initLock = new object();
        /// <summary>
        /// Set true only after all startup steps succeed, so an exception leaves it false and the
        /// next EnsureInitialized call retries the whole sequence.
        /// </summary>
        private static bool _isInitialized = false;
        /// <summary>
        /// Unlike _isInitialized, this stays true after a failed attempt, so the delayed task is
        /// queued at most once per process.
        /// </summary>
        private static bool _startupScheduled = false;
        /// <summary>
        /// Shared by all instances; Shutdown disposes it and sets it to null.
        /// </summary>
        static TrayIconManager _trayManager;

        private string _name = "E-Invoice & E-Way Bill";
        public string Name 
        { 
            get => _name; 
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }
        /// <summary>
        /// Points at the most recently constructed instance, because each constructor overwrites
        /// it.
        /// </summary>
        public static EInvoiceEWBPlugin Instance { get; private set; }

        private string _connection;
        public string Connection 
        { 
            get => _connection; 
            set
            {
                if (_connection != value)
                {
                    _connection = value;
                    OnPropertyChanged(nameof(Connection));
                }
                // Runs on every assignment, even when the value is unchanged; once initialization
                // has succeeded the call returns at once.
                EnsureInitialized();
            }
        }
        
        public byte[] image
        {
            get { return null; }
        }

        public List<PluginType> Extention 
        { 
            // Builds a new list on each read, so callers cannot change the plugin's declared
            // types.
            get { return new List<PluginType>() { PluginType.Hook, PluginType.ImpExp }; }
        }

        public object param { get; set; }

        public int Permission
        {
            get { return 0; }
        }

        public EInvoiceEWBPlugin()
        {
            // Assigned before initialization, so Instance is set even when startup fails.
            Instance = this;
            EnsureInitialized();
        }

        public static void EnsureInitialized()
        {
            lock (_initLock)
            {
                if (_isInitialized) return;

                try
                {
                    // Force settings loader initialization
                    var settings = EInvoiceSettings.Instance;
                    
                    // After a 6-second delay, run startup cleanup and initialize the WebView2 Manager in the background.
                    // It is scheduled once, so a retry after a later step failed does not repeat it.
                    if (!_startupScheduled)
                    {
                        _startupScheduled = true;
                        // The continuation runs on a thread pool thread about six seconds later.
                        // It reads SellerGstin at that point, not when the task is scheduled.
                        // InitializeAsync is discarded rather than awaited, so the empty catch
                        // only covers synchronous exceptions.
                        System.Threading.Tasks.Task.Delay(6000).ContinueWith(_ =>
                        {
                            try
                            {
                                Services.MaintenanceCleanupService.RunStartupCleanup();
                                string sellerGstin = settings.SellerGstin;
                                _ = EInvoiceEWB.Automation.WebView2.WebView2Manager.Instance.InitializeAsync(sellerGstin);
                            }
                            catch { }
                        });
                    }

                    // Initialize and register TrayIconManager
                    if (_trayManager == null)
                    {
                        // Created only when null, so a retry after a partial failure reuses the
                        // existing tray manager.
                        _trayManager = new TrayIconManager();
                    }

                    // Automatically start session heartbeat engine in background
                    SessionHeartbeatService.Instance.Start();

                    // Register cleanup on app closing
                    if (Application.Current != null)
                    {
                        // Exit and ProcessExit can both fire, so Shutdown may run twice and is
                        // written to tolerate that.
                        Application.Current.Exit += (s, e) => Shutdown();
                    }
                    AppDomain.CurrentDomain.ProcessExit += (s, e) => Shutdown();

                    // Set before the success log, so an exception thrown by the log call is
                    // reported by the catch but does not undo initialization.
                    _isInitialized = true;
                    AuditLogger.LogInfo(nameof(EInvoiceEWBPlugin), "E-Invoice & E-Way Bill Plugin successfully initialized.");
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and swallowed, so neither the constructor nor the
                    // Connection setter throws for a startup failure.
                    AuditLogger.LogError(nameof(EInvoiceEWBPlugin), ex, "Initialization error");
                }
            }
        }

        /// <summary>
        /// Opens the settings window through the tray manager.
        /// </summary>
        public void Proc()
        {
            // Does nothing once Shutdown has cleared the tray manager, because initialization does
            // not recreate it afterwards.
            _trayManager?.ShowSettingsWindow();
        }

        /// <summary>
        /// Triggered during Bill Save, Edit/Delete Pre-Check, or Record Query.
        /// </summary>
        public void Func(object paramIn)
        {
            try
            {
                // Members are bound at run time. A binding failure reaches the outer catch, which
                // leaves the result fields unset.
                dynamic params_ = paramIn;
                if (params_ == null) return;

                // Actions are matched case-insensitively; an unrecognized or missing Action falls
                // through every branch and changes nothing.
                string action = params_.Action?.ToString() ?? "";

                if (string.Equals(action, "SaveBill", StringComparison.OrdinalIgnoreCase))
                {
                    // Extract bill details from the dynamic parameter
                    string billNo = params_.BillNo?.ToString() ?? "";
                    // A null BillDate falls back to the current local time, and a null TotalAmount
                    // below becomes zero.
                    DateTime billDate = Convert.ToDateTime(params_.BillDate ?? DateTime.Now);
                    // A null SellerGstin falls back to the configured seller GSTIN; the same
                    // fallback is used in every branch.
                    string sellerGstin = params_.SellerGstin?.ToString() ?? EInvoiceSettings.Instance.SellerGstin;
                    string buyerGstin = params_.BuyerGstin?.ToString() ?? "";
                    decimal totalAmount = Convert.ToDecimal(params_.TotalAmount ?? 0m);

                    // Delegate to post-processing lifecycle handler
                    dynamic result = EInvoiceLifecycleHandler.Instance.ProcessSalesBillSaveAsync(
                        billNo,
                        billDate,
                        "INV",
                        sellerGstin,
                        params_.SellerLegalName?.ToString() ?? "",
                        params_.SellerTradeName?.ToString() ?? "",
                        params_.SellerAddress?.ToString() ?? "",
                        params_.SellerCity?.ToString() ?? "",
                        params_.SellerPin?.ToString() ?? "",
                        buyerGstin,
                        params_.BuyerLegalName?.ToString() ?? "",
                        params_.BuyerTradeName?.ToString() ?? "",
                        params_.BuyerAddress?.ToString() ?? "",
                        params_.BuyerCity?.ToString() ?? "",
                        params_.BuyerPin?.ToString() ?? "",
                        params_.BuyerStateCode?.ToString() ?? "",
                        params_.Items,
                        Convert.ToDecimal(params_.RoundOff ?? 0m),
                        totalAmount,
                        params_.VehicleNo?.ToString() ?? "",
                        params_.TransporterId?.ToString() ?? "",
                        params_.TransporterName?.ToString() ?? "",
                        Convert.ToInt32(params_.DistanceKm ?? 0)
                    ).GetAwaiter().GetResult(); // Run synchronously so the result can be returned to the host

                    // Populate result back to the dynamic parameter to return to the host application
                    if (result != null && result.Success)
                    {
                        // AckNoDate and EwbDetails are built as display strings with
                        // day-month-year and 24-hour time. Each becomes empty when its number is
                        // blank.
                        params_.Success = true;
                        params_.Irn = result.Irn ?? "";
                        params_.AckNoDate = !string.IsNullOrWhiteSpace(result.AckNo)
                            ? $"Ack No: {result.AckNo} | Date: {result.AckDate:dd-MM-yyyy HH:mm}"
                            : "";
                        params_.SignedQr = result.SignedQRCode ?? "";
                        params_.EwbDetails = !string.IsNullOrWhiteSpace(result.EwbNo)
                            ? $"E-Way Bill No: {result.EwbNo} | Valid Until: {result.EwbValidUntil:dd-MM-yyyy HH:mm}"
                            : "";
                    }
                    else
                    {
                        params_.Success = false;
                        // A null result and an unsuccessful result both report failure; the
                        // generic text is used only when no ErrorMessage is available.
                        params_.ErrorMessage = result?.ErrorMessage ?? "E-Invoice / E-Way bill generation not completed.";
                    }
                }
                else if (string.Equals(action, "EditBillPreCheck", StringComparison.OrdinalIgnoreCase))
                {
                    string billNo = params_.BillNo?.ToString() ?? "";
                    DateTime billDate = Convert.ToDateTime(params_.BillDate ?? DateTime.Now);
                    string sellerGstin = params_.SellerGstin?.ToString() ?? EInvoiceSettings.Instance.SellerGstin;
                    // Blocks synchronously, and the host reads the decision from CanEdit.
                    bool canEdit = EInvoiceLifecycleHandler.Instance.HandleBillEditPreCheckAsync(sellerGstin, billDate, billNo).GetAwaiter().GetResult();
                    params_.CanEdit = canEdit;
                }
                else if (string.Equals(action, "DeleteBillPreCheck", StringComparison.OrdinalIgnoreCase))
                {
                    string billNo = params_.BillNo?.ToString() ?? "";
                    DateTime billDate = Convert.ToDateTime(params_.BillDate ?? DateTime.Now);
                    string sellerGstin = params_.SellerGstin?.ToString() ?? EInvoiceSettings.Instance.SellerGstin;
                    // Same pattern as the edit pre-check, with the answer returned in CanDelete.
                    bool canDelete = EInvoiceLifecycleHandler.Instance.HandleBillDeletePreCheckAsync(sellerGstin, billDate, billNo).GetAwaiter().GetResult();
                    params_.CanDelete = canDelete;
                }
                else if (string.Equals(action, "GetEInvoiceRecord", StringComparison.OrdinalIgnoreCase))
                {
                    string billNo = params_.BillNo?.ToString() ?? "";
                    DateTime billDate = Convert.ToDateTime(params_.BillDate ?? DateTime.Now);
                    string sellerGstin = params_.SellerGstin?.ToString() ?? EInvoiceSettings.Instance.SellerGstin;

                    // Reads the stored record from the repository without calling the save
                    // lifecycle handler.
                    var record = EInvoiceEWB.Data.EInvoiceRepository.GetByBillNo(sellerGstin, billDate, billNo);
                    // A stored record whose Success is false is reported to the host as not found.
                    if (record != null && record.Success)
                    {
                        params_.Found = true;
                        params_.Irn = record.Irn ?? "";
                        params_.AckNoDate = !string.IsNullOrWhiteSpace(record.AckNo)
                            ? $"Ack No: {record.AckNo} | Date: {record.AckDate:dd-MM-yyyy HH:mm}"
                            : "";
                        params_.SignedQr = record.SignedQRCode ?? "";
                        params_.EwbDetails = !string.IsNullOrWhiteSpace(record.EwbNo)
                            ? $"E-Way Bill No: {record.EwbNo} | Valid Until: {record.EwbValidUntil:dd-MM-yyyy HH:mm}"
                            : "";
                    }
                    else
                    {
                        params_.Found = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception is logged and swallowed, so the host sees only the fields set
                // before the failure.
                AuditLogger.LogError(nameof(EInvoiceEWBPlugin), ex, "Error processing Func() invocation");
            }
        }

        /// <summary>
        /// Returns the default settings control view.
        /// </summary>
        public object GetView()
        {
            // Returns a new settings control on every call.
            return new Views.ucEInvoiceSettings();
        }

        /// <summary>
        /// Opens the queue dialog for a bill when requested; otherwise returns the settings view.
        /// </summary>
        public object GetView(object paramIn)
        {
            // A null parameter skips dialog handling and returns the settings view.
            if (paramIn != null)
            {
                try
                {
                    dynamic params_ = paramIn;
                    string action = params_.Action?.ToString() ?? "";

                    if (string.Equals(action, "OpenQueueForBill", StringComparison.OrdinalIgnoreCase))
                    {
                        // SilentQueue returns null without showing any dialog.
                        if (string.Equals(EInvoiceSettings.Instance.PosTimeoutAction, "SilentQueue", StringComparison.OrdinalIgnoreCase))
                        {
                            AuditLogger.LogInfo(nameof(EInvoiceEWBPlugin), $"PosTimeoutAction is SilentQueue. Suppressing queue dialog for bill {params_.BillNo}.");
                            return null;
                        }
                        string billNo = params_.BillNo?.ToString() ?? "";
                        // Unlike Func, a missing BillDate stays null here instead of defaulting to
                        // the current time.
                        DateTime? billDate = params_.BillDate != null ? Convert.ToDateTime(params_.BillDate) : (DateTime?)null;
                        string docType = params_.DocType?.ToString() ?? "INV";

                        // Show the compact queue confirmation dialog
                        if (System.Windows.Application.Current != null && System.Windows.Application.Current.Dispatcher != null)
                        {
                            // Invoke marshals onto the UI thread synchronously, and ShowDialog is
                            // modal, so this call does not return until the dialog closes.
                            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            {
                                var dialog = new Views.dlgEInvoiceQueue(billNo, billDate, docType);
                                dialog.ShowDialog();
                            });
                        }
                        else
                        {
                            // When no WPF application or dispatcher exists, the dialog is shown on
                            // the calling thread.
                            var dialog = new Views.dlgEInvoiceQueue(billNo, billDate, docType);
                            dialog.ShowDialog();
                        }
                        // After the dialog closes the method returns null, not a view.
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    // After an error, or for any other action, control falls through to return the
                    // settings view.
                    AuditLogger.LogError(nameof(EInvoiceEWBPlugin), ex, "Failed to open queue view for bill");
                }
            }
            return new Views.ucEInvoiceSettings();
        }

        /// <summary>
        /// Static, and reachable from Dispose, the application Exit event and ProcessExit.
        /// Null-conditional calls and the empty catch let repeated calls pass quietly.
        /// </summary>
        public static void Shutdown()
        {
            try
            {
                SessionHeartbeatService.Instance?.Stop();
                _trayManager?.Dispose();
                // Clearing the field makes a second Shutdown skip the tray disposal, and Proc
                // becomes a no-op.
                _trayManager = null;

                // Safely close all background and main WebViews
                EInvoiceEWB.Automation.WebView2.WebView2Manager.Instance?.Dispose();
            }
            catch { }
        }

        public void Dispose()
        {
            // Disposing any instance shuts down the static services shared by all instances.
            Shutdown();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The host can subscribe here, and OnRaisePluginEvent raises the event with this instance
        /// as sender.
        /// </summary>
        public event EventHandler<PluginEventArgs> RaisePluginEvent;
        public void OnRaisePluginEvent(PluginEventArgs args)
        {
            RaisePluginEvent?.Invoke(this, args);
        }
    }
}
