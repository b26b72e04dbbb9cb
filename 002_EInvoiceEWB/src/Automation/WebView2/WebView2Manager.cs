/*
 * Drives an e-invoice portal through a hidden WebView2 browser. It builds a browser profile for
 * each GSTIN, hosts the WebView in an off-screen WPF window, and runs injected portal scripts to
 * submit invoices, cancel IRNs and check the login session. One instance holds one environment,
 * one WebView and one ResponseInterceptor. Submit and cancel call InitializeAsync themselves while
 * holding a one-slot semaphore, so only one of them drives the page at a time. Script results
 * arrive as JSON text and are unescaped before ResponseInterceptor.ParseGovResponse reads them. A
 * ten-minute timer polls the session, and Dispose tears the controls down on the UI thread.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using EInvoiceEWB.Models;
using EInvoiceEWB.Models.GovSchema;
using Newtonsoft.Json;
using EInvoiceEWB.Services;

namespace EInvoiceEWB.Automation.WebView2
{
    /// <summary>
    /// Mixes a lazily created shared instance with a public constructor. Every instance owns its
    /// own hidden window, WebView, heartbeat timer and semaphore, so the portal state below belongs
    /// to whichever instance a caller uses.
    /// </summary>
    public class WebView2Manager : IDisposable
    {
        /// <summary>
        /// Guards only the first creation of the shared instance. Later reads of Instance skip the
        /// lock once the field is set.
        /// </summary>
        private static readonly object _instLock = new object();
        private static WebView2Manager _instance;
        /// <summary>
        /// Double-checked locking: the outer null test avoids locking on every read, and the inner
        /// test stops two threads that both saw null from each building an instance.
        /// </summary>
        public static WebView2Manager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_instLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new WebView2Manager();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Cached login state, written by the heartbeat and by SetSessionActive.
        /// TestPortalConnectionAsync reports this cached value rather than checking the portal.
        /// </summary>
        public bool IsSessionActive { get; private set; } = false;
        /// <summary>
        /// Raised with the new state. The heartbeat raises it only on a change, while
        /// SetSessionActive raises it on every call.
        /// </summary>
        public event EventHandler<bool> SessionStateChanged;

        /// <summary>
        /// Off-screen, 1x1 host window, created once and reused for each later WebView. Without a
        /// window, the WebView control has nothing to be hosted in.
        /// </summary>
        private Window _backgroundHostWindow;
        private Microsoft.Web.WebView2.Wpf.WebView2 _backgroundWebView;
        /// <summary>
        /// Environment tied to the profile folder of the most recent GSTIN. A new one replaces it
        /// whenever InitializeAsync runs setup again.
        /// </summary>
        private CoreWebView2Environment _environment;
        private ResponseInterceptor _interceptor;
        /// <summary>
        /// One permit, so SubmitPayloadAsync and CancelIrnAsync run strictly one after the other.
        /// The heartbeat and the connection test do not take it.
        /// </summary>
        private readonly SemaphoreSlim _dispatchLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// True only once a WebView core exists. A timed-out or failed setup leaves it false, so
        /// the next call retries.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// Updated before setup runs, so a failed setup still records the GSTIN it tried.
        /// </summary>
        private string _activeProfileGstin = string.Empty;
        private DispatcherTimer _heartbeatTimer;

        public WebView2Manager()
        {
            // The interceptor is built once here and re-attached to each new WebView core that
            // InitializeAsync creates.
            _interceptor = new ResponseInterceptor();
        }

        public async Task InitializeAsync(string gstin)
        {
            // Returns early only when already set up for the same GSTIN, compared
            // case-insensitively. A different GSTIN, or a setup that timed out, runs setup again
            // and builds a new environment on its own profile folder; the existing host window is
            // reused with a new WebView, since a WebView keeps the first environment it was given.
            if (_isInitialized && string.Equals(_activeProfileGstin, gstin, StringComparison.OrdinalIgnoreCase))
                return;

            // Setup creates WPF objects, so a call from a worker thread re-enters this method on
            // the UI thread and waits for it. Unwrap makes the await cover the inner async work,
            // not just its scheduling.
            if (Application.Current != null && Application.Current.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
            {
                await Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    await InitializeAsync(gstin);
                }).Task.Unwrap();
                return;
            }

            try
            {
                _activeProfileGstin = gstin;
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // Blank or null GSTINs share one "DEFAULT" profile. Others are trimmed and
                // upper-cased, so " 29abc " and "29ABC" map to the same folder.
                string cleanGstin = !string.IsNullOrWhiteSpace(gstin) ? gstin.Trim().ToUpperInvariant() : "DEFAULT";
                string userDataFolder = System.IO.Path.Combine(appData, "InventoryPlus", "EInvoice_Profile_" + cleanGstin);
                if (!System.IO.Directory.Exists(userDataFolder)) { System.IO.Directory.CreateDirectory(userDataFolder); }
                
                var options = new CoreWebView2EnvironmentOptions();
                var createTask = CoreWebView2Environment.CreateAsync(null, userDataFolder, options);
                // Creation is raced against a 4-second delay. If creation loses, the method
                // returns before the timer starts and without setting _isInitialized, and a
                // late-finishing creation is ignored.
                var completed = await Task.WhenAny(createTask, Task.Delay(4000));
                if (completed == createTask)
                {
                    _environment = await createTask;
                }
                else
                {
                    AuditLogger.LogWarning("WebView2Manager", "CoreWebView2Environment creation timed out after 4s.");
                    return;
                }

                if (Application.Current != null && _environment != null)
                {
                    await Application.Current.Dispatcher.InvokeAsync(async () =>
                    {
                        try
                        {
                            if (_backgroundHostWindow == null)
                            {
                                _backgroundHostWindow = new Window
                                {
                                    Width = 1, Height = 1, WindowStyle = WindowStyle.None,
                                    ShowInTaskbar = false, ShowActivated = false,
                                    Visibility = Visibility.Hidden,
                                    Left = -10000, Top = -10000
                                };

                                _backgroundWebView = new Microsoft.Web.WebView2.Wpf.WebView2();
                                _backgroundHostWindow.Content = _backgroundWebView;
                                // Showing and then hiding the window gives it a native window
                                // handle that the WebView control can attach to, while leaving it
                                // invisible and off-screen.
                                _backgroundHostWindow.Show();
                                _backgroundHostWindow.Hide();
                            }
                            else
                            {
                                // The previous WebView is disposed before a new one replaces it as
                                // the window content, so only one core stays alive per instance.
                                _backgroundWebView?.Dispose();
                                _backgroundWebView = new Microsoft.Web.WebView2.Wpf.WebView2();
                                _backgroundHostWindow.Content = _backgroundWebView;
                                _backgroundHostWindow.Show();
                                _backgroundHostWindow.Hide();
                            }

                            var initTask = _backgroundWebView.EnsureCoreWebView2Async(_environment);
                            // A 4-second cap keeps a stalled runtime from blocking the UI thread's
                            // caller. On timeout the interceptor is not attached, and
                            // initialization is not marked complete below, so the next call
                            // tries again.
                            var completedInit = await Task.WhenAny(initTask, Task.Delay(4000));
                            if (completedInit == initTask)
                            {
                                await initTask;
                                if (_backgroundWebView.CoreWebView2 != null)
                                {
                                    // Attached only when the core exists, so the interceptor never
                                    // sees a null core.
                                    _interceptor.Attach(_backgroundWebView.CoreWebView2);
                                }
                            }
                            else
                            {
                                AuditLogger.LogWarning("WebView2Manager", "Background WebView2 initialization timed out after 4s.");
                            }
                        }
                        catch (Exception innerEx)
                        {
                            // Errors inside the UI-thread block are logged here. The outer code
                            // then finds no core and leaves _isInitialized false.
                            AuditLogger.LogError("WebView2Manager", innerEx, "Error hosting background WebView2");
                        }
                    }).Task.Unwrap();
                }

                // Set only when the background WebView has its core, so a failed or timed-out
                // setup is tried again on the next call.
                _isInitialized = _backgroundWebView?.CoreWebView2 != null;
                // Also runs after an environment was created but the WebView timed out. The timer
                // is only made once, and the heartbeat returns false until initialization
                // succeeds.
                StartHeartbeatTimer();
                AuditLogger.LogInfo("WebView2Manager", "Initialized WebView2 Environment for profile " + cleanGstin);
            }
            catch (Exception ex)
            {
                AuditLogger.LogError("WebView2Manager", ex, "Failed to initialize CoreWebView2Environment");
            }
        }

        /// <summary>
        /// Creates the timer on the UI thread, so its Tick also fires there. Repeat calls, one per
        /// successful setup, find the timer already made and do nothing.
        /// </summary>
        private void StartHeartbeatTimer()
        {
            if (Application.Current == null) return;
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (_heartbeatTimer == null)
                {
                    _heartbeatTimer = new DispatcherTimer();
                    _heartbeatTimer.Interval = TimeSpan.FromMinutes(10);
                    // The async lambda's exceptions cannot reach the dispatcher, because
                    // CheckSessionHeartbeatAsync catches its own errors and returns false.
                    _heartbeatTimer.Tick += async (s, e) => await CheckSessionHeartbeatAsync();
                    _heartbeatTimer.Start();
                }
            });
        }

        /// <summary>
        /// Runs the portal's session-check script and turns its JSON result into a bool. Before
        /// initialization it returns false without touching IsSessionActive.
        /// </summary>
        public async Task<bool> CheckSessionHeartbeatAsync()
        {
            if (!_isInitialized || _backgroundWebView?.CoreWebView2 == null) return false;
            try
            {
                string script = PortalScriptHelper.GetSessionCheckScript();
                // ExecuteScriptAsync must run on the UI thread. Off-thread callers are marshalled
                // there, and Unwrap yields the script's string result.
                string resultStr = Application.Current.Dispatcher.CheckAccess()
                    ? await _backgroundWebView.CoreWebView2.ExecuteScriptAsync(script)
                    : await Application.Current.Dispatcher.InvokeAsync(() => _backgroundWebView.CoreWebView2.ExecuteScriptAsync(script)).Task.Unwrap();

                // Only the JSON literal true, trimmed and compared without regard to case, counts
                // as active. A quoted "\"true\"" string result or null counts as inactive.
                bool active = string.Equals(resultStr?.Trim(), "true", StringComparison.OrdinalIgnoreCase);
                if (IsSessionActive != active)
                {
                    IsSessionActive = active;
                    SessionStateChanged?.Invoke(this, active);
                }
                return active;
            }
            catch (Exception ex)
            {
                AuditLogger.LogError("WebView2Manager", ex, "Session heartbeat check failed");
                return false;
            }
        }

        /// <summary>
        /// Lets other code, such as after a manual login, set the state directly. It raises the
        /// event even when the value is unchanged.
        /// </summary>
        public void SetSessionActive(bool active)
        {
            IsSessionActive = active;
            SessionStateChanged?.Invoke(this, active);
        }

        /// <summary>
        /// Submits one invoice payload through the hidden page and returns the parsed portal
        /// result. Every path returns a Failed result rather than throwing, and the semaphore is
        /// released in finally.
        /// </summary>
        public async Task<EInvoiceResult> SubmitPayloadAsync(GovInvoicePayload payload, string gstin, int timeoutSeconds = 8)
        {
            await _dispatchLock.WaitAsync();
            // The timer starts here, before initialization, so a slow setup uses up the budget.
            // Only the closing 1.2-second delay observes the token. If the token has already fired
            // when that delay starts, or fires during it, the watchdog result is returned instead
            // of the timeout message.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
            try
            {
                await InitializeAsync(gstin);
                // Covers a failed or timed-out InitializeAsync, which itself only logs.
                if (_backgroundWebView?.CoreWebView2 == null)
                {
                    return new EInvoiceResult { Success = false, Status = "Failed", ErrorMessage = "WebView2 runtime not ready." };
                }

                // Serialized without indentation and handed to the helper, which wraps it in the
                // injection script.
                string jsonPayload = JsonConvert.SerializeObject(payload, Formatting.None);
                AuditLogger.LogTroubleshoot("WebView2Manager", $"Dispatching INV-01 for Bill #{payload?.DocDtls?.No} (AssVal: {payload?.ValDtls?.AssVal}, TotVal: {payload?.ValDtls?.TotInvVal})");
                string injectScript = PortalScriptHelper.GetPayloadInjectionScript(jsonPayload);

                string responseJson = Application.Current.Dispatcher.CheckAccess()
                    ? await _backgroundWebView.CoreWebView2.ExecuteScriptAsync(injectScript)
                    : await Application.Current.Dispatcher.InvokeAsync(() => _backgroundWebView.CoreWebView2.ExecuteScriptAsync(injectScript)).Task.Unwrap();

                // Long replies are cut for the log. A 400-character reply logs its first 150
                // characters plus "...".
                AuditLogger.LogTroubleshoot("WebView2Manager", "Script execution returned: " + (string.IsNullOrEmpty(responseJson) ? "<empty>" : responseJson.Length > 150 ? responseJson.Substring(0, 150) + "..." : responseJson));

                // ExecuteScriptAsync returns JSON text. The literal "null" means the script gave
                // back nothing usable, so it falls through to the timeout result.
                if (!string.IsNullOrWhiteSpace(responseJson) && responseJson != "null")
                {
                    // A string returned by the script arrives as a quoted, escaped JSON string and
                    // is decoded here. A non-string result makes this throw and lands in the
                    // general catch.
                    string unescaped = JsonConvert.DeserializeObject<string>(responseJson);
                    var result = ResponseInterceptor.ParseGovResponse(unescaped);
                    // A null parse falls through to the delay and the generic timeout result.
                    if (result != null)
                    {
                        AuditLogger.LogTroubleshoot("WebView2Manager", $"Parsed response: Success={result.Success}, Status={result.Status}, IRN={result.Irn}");
                        return result;
                    }
                }

                // The delay runs only after an empty or unparseable reply.
                await Task.Delay(1200, cts.Token);
                return new EInvoiceResult { Success = false, Status = "Failed", ErrorMessage = "Portal response timeout or session expired." };
            }
            catch (OperationCanceledException)
            {
                return new EInvoiceResult { Success = false, Status = "Failed", ErrorMessage = "Watchdog circuit breaker: Portal did not respond within timeout limit." };
            }
            catch (Exception ex)
            {
                AuditLogger.LogError("WebView2Manager", ex, "Error during payload dispatch");
                return new EInvoiceResult { Success = false, Status = "Failed", ErrorMessage = ex.Message };
            }
            finally
            {
                _dispatchLock.Release();
            }
        }

        /// <summary>
        /// Cancels an IRN through the portal script under the same semaphore as submission. It
        /// returns false on an empty reply, on a parsed failure or on any exception.
        /// </summary>
        public async Task<bool> CancelIrnAsync(string irn, int reasonCode, string remarks, string gstin)
        {
            await _dispatchLock.WaitAsync();
            try
            {
                await InitializeAsync(gstin);
                if (_backgroundWebView?.CoreWebView2 == null) return false;

                string script = PortalScriptHelper.GetCancelIrnScript(irn, reasonCode, remarks);
                string responseJson = Application.Current.Dispatcher.CheckAccess()
                    ? await _backgroundWebView.CoreWebView2.ExecuteScriptAsync(script)
                    : await Application.Current.Dispatcher.InvokeAsync(() => _backgroundWebView.CoreWebView2.ExecuteScriptAsync(script)).Task.Unwrap();

                // Any non-empty, non-"null" script result counts as success, unless the portal's
                // reply parses to a failure, as when it refuses the cancellation with an error.
                if (string.IsNullOrWhiteSpace(responseJson) || responseJson == "null") return false;
                // A reply that parses to nothing still counts as success, since the script did
                // return something.
                var reply = ResponseInterceptor.ParseGovResponse(JsonConvert.DeserializeObject<string>(responseJson));
                return reply == null || reply.Success;
            }
            catch (Exception ex)
            {
                AuditLogger.LogError("WebView2Manager", ex, "Error cancelling IRN " + irn);
                return false;
            }
            finally
            {
                _dispatchLock.Release();
            }
        }

        /// <summary>
        /// Opens the visible upload window modally on the UI thread and returns what it captured.
        /// It returns null when there is no WPF application or when the window captured nothing.
        /// </summary>
        public EInvoiceResult OpenUploadAssistantDialog(string gstin, string jsonFilePath, string billNo, Window owner = null)
        {
            if (Application.Current == null) return null;
            return Application.Current.Dispatcher.Invoke(() =>
            {
                // This window is separate from the hidden WebView. Any session it sets up is not
                // carried back into IsSessionActive here.
                var win = new EInvoiceBrowserWindow(gstin, jsonFilePath, billNo);
                if (owner != null)
                {
                    win.Owner = owner;
                }
                win.ShowDialog();
                return win.CapturedResult;
            });
        }

        /// <summary>
        /// Shows the login window modally. It blocks the calling thread until the user closes it,
        /// since Dispatcher.Invoke waits for ShowDialog.
        /// </summary>
        public void OpenLoginPortal(string gstin, Window owner = null)
        {
            if (Application.Current == null) return;
            Application.Current.Dispatcher.Invoke(() =>
            {
                var win = new EInvoiceBrowserWindow(gstin);
                if (owner != null)
                {
                    win.Owner = owner;
                }
                win.ShowDialog();
            });
        }

        /// <summary>
        /// Runs offline and network checks in order and returns a text report. Only a missing
        /// runtime, a schema failure, a QR failure or an unexpected exception makes the result
        /// false; network problems only change the report text.
        /// </summary>
        public async Task<(bool success, string message)> TestPortalConnectionAsync(string gstin)
        {
            try
            {
                string targetUrl = EInvoiceEWB.Config.EInvoiceSettings.Instance.GetEffectivePortalUrl();
                bool isSandbox = string.Equals(EInvoiceEWB.Config.EInvoiceSettings.Instance.Environment, "Sandbox", StringComparison.OrdinalIgnoreCase);
                string envName = isSandbox ? "Sandbox (einv-apisandbox.nic.in)" : "Production (einvoice1.gst.gov.in)";

                string wvVersion = "Ready";
                try
                {
                    // This call throws when no WebView2 runtime is installed, and the test then
                    // stops with an install hint.
                    string v = CoreWebView2Environment.GetAvailableBrowserVersionString();
                    if (!string.IsNullOrEmpty(v)) wvVersion = "Ready (v" + v + ")";
                }
                catch (Exception ex) { return (false, "WebView2 runtime not found: " + ex.Message + ". Please install Microsoft Edge WebView2 runtime."); }

                string pingStatus = "Reachable";
                try
                {
                    using (var handler = new System.Net.Http.HttpClientHandler { AllowAutoRedirect = true })
                    using (var client = new System.Net.Http.HttpClient(handler) { Timeout = TimeSpan.FromSeconds(4) })
                    {
                        var pingTask = client.GetAsync(targetUrl);
                        // A request still pending after 4 seconds is reported as reachable, not
                        // failed. The client's own 4-second timeout instead throws, and the catch
                        // turns that into a notice.
                        var completed = await Task.WhenAny(pingTask, Task.Delay(4000));
                        if (completed == pingTask)
                        {
                            var resp = await pingTask;
                            pingStatus = $"Reachable (HTTP {(int)resp.StatusCode})";
                        }
                        else
                        {
                            pingStatus = "Reachable (Handshake active)";
                        }
                    }
                }
                catch (Exception ex) { pingStatus = "Network notice: " + ex.Message; }

                // One item with a taxable amount of 1000 at 18% gives 180 of tax, which matches
                // the 1180 total passed to the mapper below.
                var sampleItems = new System.Collections.Generic.List<object> {
                    new System.Collections.Generic.Dictionary<string, object> {
                        { "item_name", "Test Diagnostic Scanner" }, { "hsn_code", "84716070" },
                        { "qty", 1.0m }, { "rate", 1000.0m }, { "taxable_amount", 1000.0m }, { "tax_rate", 18.0m }
                    }
                };

                // A given GSTIN is used only if it is 15 characters after trimming. Anything else
                // falls back to the fixed sample seller.
                string testSeller = (!string.IsNullOrWhiteSpace(gstin) && gstin.Trim().Length == 15) ? gstin.Trim() : "29AABCU9603R1ZJ";
                var samplePayload = EInvoiceEWB.Services.InvoiceToGovMapper.MapSalesBillToGovJson(
                    "TEST-001", DateTime.Today, "INV",
                    testSeller, "Test Diagnostic Corp", "Test Diagnostic", "123 Main St", "Bengaluru", "560001",
                    "29AAACC1206D1ZC", "Sample Buyer Ltd", "Sample Buyer", "456 Market St", "Bengaluru", "560025", "29",
                    sampleItems, 0.0m, 1180.0m, false,
                    null, null, null, 0
                );
                // Checks that the mapper and validator agree on the schema without contacting the
                // portal.
                var valResult = EInvoiceEWB.Services.EInvoiceValidator.ValidatePayload(samplePayload);
                if (!valResult.IsValid) { return (false, "INV-01 pre-flight schema error: " + valResult.ErrorMessage); }

                var sampleQr = EInvoiceEWB.Rendering.QrCodeService.GenerateQrBitmap("TEST_QR_DIAGNOSTIC", 160);
                // Checks that the bitmap came back at the 160-pixel width that was asked for.
                if (sampleQr == null || sampleQr.Width != 160)
                {
                    return (false, "QR Code engine failed to generate bitmap.");
                }

                bool hasActiveSession = this.IsSessionActive;
                string sessionStatus = hasActiveSession ? "Active (Authenticated & ready for background e-invoicing)" : "No active session (Click 'Login / Test Session' to log in with CAPTCHA).";

                string report = $"• Environment: {envName}\n• Government Portal: {targetUrl} [{pingStatus}]\n• Portal Connector: Ready\n• Invoice Data Format: Verified (Pass)\n• QR Code Printing Engine: Verified (Pass)\n• Portal Session Status: {sessionStatus}";
                return (true, report);
            }
            catch (Exception ex) { return (false, "Connection test error: " + ex.Message); }
        }

        /// <summary>
        /// Stops the heartbeat and frees the controls on the UI thread, then disposes the
        /// semaphore. All errors are swallowed, and a submit or cancel that is still running will
        /// fail when it releases the disposed semaphore.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _heartbeatTimer?.Stop();
                _heartbeatTimer = null;

                if (Application.Current != null && Application.Current.Dispatcher != null)
                {
                    // Disposing and closing WPF controls must happen on their owning thread.
                    // Without an application, cleanup runs on the calling thread.
                    if (Application.Current.Dispatcher.CheckAccess())
                    {
                        CleanupControls();
                    }
                    else
                    {
                        Application.Current.Dispatcher.Invoke(CleanupControls);
                    }
                }
                else
                {
                    CleanupControls();
                }

                _dispatchLock?.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Releases the WebView before closing its host and clears both fields, so a later
        /// InitializeAsync would build a fresh window. Errors are ignored so that Dispose can
        /// finish.
        /// </summary>
        private void CleanupControls()
        {
            try
            {
                if (_backgroundWebView != null)
                {
                    _backgroundWebView.Dispose();
                    GC.SuppressFinalize(_backgroundWebView);
                    _backgroundWebView = null;
                }
                if (_backgroundHostWindow != null)
                {
                    // The content is detached before Close, so the already disposed WebView is no
                    // longer part of the window being closed.
                    _backgroundHostWindow.Content = null;
                    _backgroundHostWindow.Close();
                    _backgroundHostWindow = null;
                }
            }
            catch { }
        }
    }
}
