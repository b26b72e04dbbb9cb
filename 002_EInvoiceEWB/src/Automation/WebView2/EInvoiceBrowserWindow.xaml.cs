/*
 * Hosts an embedded WebView2 browser for the GST e-invoice portal and returns an e-invoice
 * acknowledgment to the caller through CapturedResult and DialogResult. On Loaded it opens a
 * browser profile kept per GSTIN and navigates to the login page. Every completed navigation
 * re-runs an auto-fill script, and a one-second timer polls a session-check script. Once a session
 * is seen, the timer stops; the window then either closes as successful at once or uploads the
 * bill's JSON and watches for an IRN, both through downloads and through page scans. Manual
 * buttons give the user other ways to capture, import or type the result, and each successful path
 * sets CapturedResult before closing.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using EInvoiceEWB.Config;
using EInvoiceEWB.Models;
using EInvoiceEWB.Services;
using EInvoiceEWB.Views;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EInvoiceEWB.Automation.WebView2
{
    public partial class EInvoiceBrowserWindow : Window
    {
        /// <summary>
        /// GSTIN from the constructor, or the seller GSTIN from settings; it picks the company
        /// profile and names the browser profile folder.
        /// </summary>
        private readonly string _gstin;
        /// <summary>
        /// Supplies the portal username and encrypted password to the auto-fill script; a null
        /// profile makes that handler throw, and the throw is only logged.
        /// </summary>
        private readonly CompanyProfile _profile;
        /// <summary>
        /// Created by StartLoginDetection and stopped either on a detected login or in Closed; the
        /// tick handler checks IsEnabled, so stopping it also halts ticks that are still awaiting a
        /// check.
        /// </summary>
        private DispatcherTimer _loginDetectTimer;
        /// <summary>
        /// Optional; when it names an existing file, a detected login starts the automated upload.
        /// It also controls the visibility of the two path buttons and feeds the web-form fill.
        /// </summary>
        private readonly string _jsonFilePath;
        /// <summary>
        /// Used only in the title text and as a fallback document number in btnFillWebForm_Click.
        /// </summary>
        private readonly string _billNo;
        /// <summary>
        /// When not blank, replaces the login URL from settings as the first page loaded.
        /// </summary>
        private readonly string _targetUrl;

        /// <summary>
        /// Set only just before DialogResult becomes true on a capture path; a login with no JSON
        /// file also closes as true but leaves this null, so callers must check it.
        /// </summary>
        public EInvoiceResult CapturedResult { get; private set; }

        /// <summary>
        /// All arguments are optional; a null gstin falls back to the seller GSTIN from settings
        /// before the profile lookup.
        /// </summary>
        public EInvoiceBrowserWindow(string gstin = null, string jsonFilePath = null, string billNo = null, string targetUrl = null)
        {
            InitializeComponent();
            _gstin = gstin ?? EInvoiceSettings.Instance.SellerGstin;
            _profile = EInvoiceSettings.Instance.GetActiveCompanyProfile(_gstin);
            _jsonFilePath = jsonFilePath;
            _billNo = billNo;
            _targetUrl = targetUrl;

            // Without a bill number the title and subtitle stay as defined in the XAML.
            if (!string.IsNullOrWhiteSpace(_billNo))
            {
                txtTitle.Text = "GST E-Invoice & E-Way Bill Assistant — Bill #" + _billNo;
                txtSubtitle.Text = "Credentials auto-filled • Auto-upload active • Use manual buttons if portal requires human intervention";
            }

            // Both buttons are hidden when no path was given; their handlers still check the path
            // themselves.
            btnCopyJsonPath.Visibility = !string.IsNullOrWhiteSpace(_jsonFilePath) ? Visibility.Visible : Visibility.Collapsed;
            btnOpenJsonFolder.Visibility = !string.IsNullOrWhiteSpace(_jsonFilePath) ? Visibility.Visible : Visibility.Collapsed;

            // Browser setup waits for Loaded; Closed releases the timer and the control.
            this.Loaded += EInvoiceBrowserWindow_Loaded;
            this.Closed += EInvoiceBrowserWindow_Closed;
        }

        /// <summary>
        /// Because this is async void, any exception would escape to the dispatcher, so the whole
        /// setup is wrapped and reported in the status line instead.
        /// </summary>
        private async void EInvoiceBrowserWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                lblStatus.Text = "Initializing secure profile...";

                // Create environment with user data folder for Cookie/LocalStorage persistence
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // Example: " ab12 " becomes "AB12", giving the folder EInvoice_Profile_AB12; each
                // GSTIN therefore keeps its own cookies and login, while every blank GSTIN shares
                // the DEFAULT folder.
                string cleanGstin = !string.IsNullOrWhiteSpace(_gstin) ? _gstin.Trim().ToUpperInvariant() : "DEFAULT";
                string userDataFolder = Path.Combine(appData, "InventoryPlus", "EInvoice_Profile_" + cleanGstin);

                // A null browser folder makes WebView2 use the installed runtime; the user data
                // folder is where the profile state is kept.
                var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                await browserView.EnsureCoreWebView2Async(env);

                // Subscribe NavigationCompleted for zero-typing password injection
                browserView.NavigationCompleted += BrowserView_NavigationCompleted;

                // A blank target URL falls back to the settings login URL for the current
                // environment.
                string targetUrl = !string.IsNullOrWhiteSpace(_targetUrl) ? _targetUrl : EInvoiceSettings.Instance.GetEffectiveLoginUrl();
                // The comparison ignores case; here Sandbox only changes the title and status
                // text, while the upload step uses it to pick the URL.
                bool isSandbox = string.Equals(EInvoiceSettings.Instance.Environment, "Sandbox", StringComparison.OrdinalIgnoreCase);

                if (isSandbox)
                {
                    this.Title = "GST E-Invoice & E-Way Bill Portal Login [SANDBOX / TRIAL MODE]";
                    lblStatus.Text = "Navigating to Sandbox Portal Login (" + targetUrl + ")...";
                }
                else
                {
                    lblStatus.Text = "Navigating to Portal Login (" + targetUrl + ")...";
                }

                // The auto-fill handler is attached before this call, so the first completed load
                // is seen; it also runs on every later navigation, including the bulk upload page
                // and reloads.
                browserView.CoreWebView2.Navigate(targetUrl);

                // Start background session detection
                StartLoginDetection();
            }
            catch (Exception ex)
            {
                // On failure the window stays open, so the manual buttons are still available.
                lblStatus.Text = "Initialization error: " + ex.Message;
                AuditLogger.LogError("EInvoiceBrowserWindow", ex, "Failed to load WebView2 modal");
            }
        }

        /// <summary>
        /// Failed navigations only report their error status and inject nothing.
        /// </summary>
        private async void BrowserView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!e.IsSuccess)
            {
                lblStatus.Text = string.Format("Navigation notice: {0}", e.WebErrorStatus);
                return;
            }

            try
            {
                lblStatus.Text = "Opening portal login modal... Please enter CAPTCHA and press Enter.";
                // The same script string is reused for the first run and for every retry below.
                string script = PortalScriptHelper.GetLoginAutoFillScript(_profile.PortalUsername, _profile.EncryptedPassword);
                await browserView.CoreWebView2.ExecuteScriptAsync(script);

                // Run multiple retries for dynamic modal rendering
                int[] retryDelays = { 400, 800, 1500 };
                // Delays run one after another, so the script runs again about 0.4 s, 1.2 s and
                // 2.7 s after the first run, which catches a login form drawn late.
                foreach (int delay in retryDelays)
                {
                    await Task.Delay(delay);
                    // Checked before each retry because the window can close, and the control be
                    // disposed, during a delay.
                    if (browserView?.CoreWebView2 != null)
                    {
                        await browserView.CoreWebView2.ExecuteScriptAsync(script);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; the user can still type the credentials by hand.
                AuditLogger.LogError("EInvoiceBrowserWindow", ex, "Error executing auto-fill script");
            }
        }

        /// <summary>
        /// Called once from Loaded; each call would make a new timer and replace the field.
        /// </summary>
        private void StartLoginDetection()
        {
            _loginDetectTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.0)
            };
            // DispatcherTimer ticks on the UI thread, so the handler can update lblStatus and
            // close the window directly.
            _loginDetectTimer.Tick += async (s, e) =>
            {
                // Before the core is ready, and after Closed, the tick does nothing.
                if (browserView?.CoreWebView2 == null) return;
                try
                {
                    string session_script = PortalScriptHelper.GetSessionCheckScript();
                    string result = await browserView.CoreWebView2.ExecuteScriptAsync(session_script);
                    // ExecuteScriptAsync returns its result JSON-encoded, so a boolean true from
                    // the session check arrives as the text "true". Any other value, including
                    // "null", means the user is not logged in yet. A check slower than the
                    // interval leaves several ticks awaiting it, so only a tick that still finds
                    // the timer running goes on.
                    if (string.Equals(result?.Trim(), "true", StringComparison.OrdinalIgnoreCase) && _loginDetectTimer?.IsEnabled == true)
                    {
                        // The timer is stopped before any awaits. Without this, the next
                        // one-second tick, or one already awaiting the check, could detect the
                        // session again and start a second upload while the first is still running.
                        _loginDetectTimer.Stop();
                        lblStatus.Text = "Authentication successful. Ready for billing.";
                        // Marks the session active on the shared manager for the rest of the
                        // application.
                        WebView2Manager.Instance.SetSessionActive(true);
                        AuditLogger.LogInfo("EInvoiceBrowserWindow", "User successfully logged into GST portal for " + _gstin);

                        // Auto Upload Execution
                        if (!string.IsNullOrWhiteSpace(_jsonFilePath) && File.Exists(_jsonFilePath))
                        {
                            // Awaited inside the tick; the timer is already stopped, so no other
                            // tick can start a second upload.
                            await ProcessAutomatedUploadAsync();
                        }
                        else
                        {
                            // No JSON to upload, close and return success so caller can proceed
                            await Task.Delay(800);
                            // Success here carries no CapturedResult; the 800 ms delay above
                            // leaves the success status on screen briefly first.
                            this.DialogResult = true;
                            this.Close();
                        }
                    }
                }
                catch { }
            };
            // The first tick fires one second after Start.
            _loginDetectTimer.Start();
        }

        /// <summary>
        /// Runs once per detected login: it hooks downloads, opens the bulk upload page, attaches
        /// the JSON, clicks upload, then scans the page for up to about 20 seconds; it returns
        /// either after closing the window or when the scans run out.
        /// </summary>
        private async Task ProcessAutomatedUploadAsync()
        {
            try
            {
                lblStatus.Text = "Authenticated. Navigating to Bulk Upload page...";
                // Production address; Sandbox replaces it with the sandbox base URL.
                string bulkUploadUrl = "https://einvoice1.gst.gov.in/Invoice/BulkUpload";
                bool isSandbox = string.Equals(EInvoiceSettings.Instance.Environment, "Sandbox", StringComparison.OrdinalIgnoreCase);
                if (isSandbox)
                {
                    // TrimEnd removes trailing slashes first, so a base ending in "/" still yields
                    // a single slash before Invoice.
                    bulkUploadUrl = EInvoiceSettings.Instance.SandboxPortalUrl.TrimEnd('/') + "/Invoice/BulkUpload";
                }

                // 1. Initialize DownloadStarting event handler for IRN capturing
                browserView.CoreWebView2.DownloadStarting += (snd, args) =>
                {
                    try
                    {
                        // Each download is saved to its own temp file; the N format gives 32 hex
                        // digits with no hyphens.
                        string downloadPath = Path.Combine(Path.GetTempPath(), $"GST_Ack_{Guid.NewGuid():N}.json");
                        // Sets the save path that the completion handler reads back.
                        args.ResultFilePath = downloadPath;
                        // Handled suppresses WebView2's default download UI, so the user sees no
                        // save dialog.
                        args.Handled = true;

                        // Only the Completed state is acted on; interrupted or in-progress states
                        // are ignored.
                        args.DownloadOperation.StateChanged += (dOp, dArgs) =>
                        {
                            if (args.DownloadOperation.State == CoreWebView2DownloadState.Completed)
                            {
                                // The result, status text and DialogResult are all changed on the
                                // window's dispatcher.
                                this.Dispatcher.Invoke(() =>
                                {
                                    try
                                    {
                                        if (File.Exists(downloadPath))
                                        {
                                            string content = File.ReadAllText(downloadPath);
                                            EInvoiceResult res = ResponseInterceptor.ParseGovResponse(content);
                                            // Only a successful parse closes the window; otherwise
                                            // the status points to the manual paths.
                                            if (res != null && res.Success)
                                            {
                                                CapturedResult = res;
                                                lblStatus.Text = "IRN & E-Way Bill generated successfully.";
                                                this.DialogResult = true;
                                                this.Close();
                                            }
                                            else
                                            {
                                                lblStatus.Text = "Downloaded file holds no IRN. Use 'Import Ack File' or 'Manual Entry / Paste'.";
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A read or parse failure is logged and reported, and the
                                        // window stays open.
                                        AuditLogger.LogError("EInvoiceBrowserWindow", ex, "Error reading downloaded acknowledgment");
                                        lblStatus.Text = "Downloaded acknowledgment could not be read. Use 'Import Ack File'.";
                                    }
                                });
                            }
                        };
                    }
                    catch { }
                };

                // 2. Navigate to Bulk Upload page, then wait for it to finish loading and give its
                // scripts a further 2.5 s, so the lookups below run on the upload page.
                var pageLoaded = new TaskCompletionSource<bool>();
                // Declared as null first so the lambda can refer to itself and unsubscribe.
                EventHandler<CoreWebView2NavigationCompletedEventArgs> onLoaded = null;
                onLoaded = (snd, args) =>
                {
                    // A page still loading when Navigate is called ends as cancelled; that is not
                    // the upload page.
                    if (args.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
                    // Removed on the first non-cancelled completion, so later navigations cannot
                    // touch this one-time wait.
                    browserView.CoreWebView2.NavigationCompleted -= onLoaded;
                    pageLoaded.TrySetResult(args.IsSuccess);
                };
                browserView.CoreWebView2.NavigationCompleted += onLoaded;
                browserView.CoreWebView2.Navigate(bulkUploadUrl);
                // The load result is not checked; the steps below go on even after a failed load.
                await pageLoaded.Task;
                await Task.Delay(2500);

                // 3. Inject physical JSON file using CDP DOM.setFileInputFiles
                lblStatus.Text = "Attaching invoice JSON payload...";
                try
                {
                    // The path goes inside a JSON string literal, so each backslash is doubled:
                    // C:\a\b.json becomes C:\\a\\b.json.
                    string safePath = _jsonFilePath.Replace("\\", "\\\\");
                    // DOM.getDocument returns the root node, whose nodeId the querySelector call
                    // needs; the root id falls back to 1 if it is missing.
                    string cdpNodeJson = await browserView.CoreWebView2.CallDevToolsProtocolMethodAsync("DOM.getDocument", "{}");
                    JObject docObj = JObject.Parse(cdpNodeJson);
                    int rootNodeId = (int)(docObj["root"]?["nodeId"] ?? 1);

                    // Doubled braces are literal braces in the interpolated string; querySelector
                    // returns the first element in document order that matches any of the listed
                    // selectors.
                    string queryJson = $"{{\"nodeId\": {rootNodeId}, \"selector\": \"input[type='file'], #file, #FileUpload, #fileUpload\"}}";
                    string queryRes = await browserView.CoreWebView2.CallDevToolsProtocolMethodAsync("DOM.querySelector", queryJson);
                    JObject nodeObj = JObject.Parse(queryRes);
                    // DevTools reports a nodeId of 0 when nothing matches, so no file is set and
                    // the flow goes on.
                    int fileNodeId = (int)(nodeObj["nodeId"] ?? 0);

                    if (fileNodeId > 0)
                    {
                        // Sets the file input to the local JSON path as if the user had picked it
                        // in a file dialog.
                        string setFilesParam = $"{{\"nodeId\": {fileNodeId}, \"files\": [\"{safePath}\"]}}";
                        await browserView.CoreWebView2.CallDevToolsProtocolMethodAsync("DOM.setFileInputFiles", setFilesParam);
                        lblStatus.Text = "JSON file attached. Triggering upload...";
                    }
                }
                catch (Exception cdpEx)
                {
                    // Failure is only a warning; the upload click below still runs, and the user
                    // can attach the file through Copy JSON Path.
                    AuditLogger.LogWarn("EInvoiceBrowserWindow", "CDP file injection notice: " + cdpEx.Message + ". User can use 'Copy JSON Path'.");
                }

                // 4. Click Upload / Generate Button via script
                string uploadScript = PortalScriptHelper.GetBulkUploadAutomationScript();
                // Runs whether or not the file was attached.
                await browserView.CoreWebView2.ExecuteScriptAsync(uploadScript);

                // 5. Loop check page text for IRN
                string scanScript = @"
                    (function() {
                        try {
                            var pageText = document.body ? (document.body.innerText || '') : '';
                            var irnMatch = pageText.match(/\b([a-fA-F0-9]{64})\b/);
                            var qrMatch = pageText.match(/\b(eyJ[a-zA-Z0-9_\-]+\.[a-zA-Z0-9_\-]+\.[a-zA-Z0-9_\-]+)\b/);
                            var ackMatch = pageText.match(/(?:Ack(?:nowledgement)?(?:\s*No)?[:\s\-]+)(\d{10,20})/i);
                            var ewbMatch = pageText.match(/(?:E-?Way(?:\s*Bill)?(?:\s*No)?[:\s\-]+)(\d{12})/i);
                            
                            var irnEl = document.querySelector('#hdnIrn, #lblIrn, #txtIrn, td[id*=""Irn"" i]');
                            var qrEl = document.querySelector('#hdnQrCode, #lblQrCode, #txtQrCode, #hdnSignedQr');
                            var ackEl = document.querySelector('#hdnAckNo, #lblAckNo, #txtAckNo');
                            var ewbEl = document.querySelector('#hdnEwbNo, #lblEwbNo, #txtEwbNo');

                            var irn = (irnEl ? (irnEl.value || irnEl.innerText) : '') || (irnMatch ? irnMatch[1] : '');
                            var signedQr = (qrEl ? (qrEl.value || qrEl.innerText) : '') || (qrMatch ? qrMatch[1] : '');
                            var ackNo = (ackEl ? (ackEl.value || ackEl.innerText) : '') || (ackMatch ? ackMatch[1] : '');
                            var ewbNo = (ewbEl ? (ewbEl.value || ewbEl.innerText) : '') || (ewbMatch ? ewbMatch[1] : '');

                            if (irn && irn.trim().length === 64) {
                                return JSON.stringify({
                                    Success: true,
                                    Irn: irn.trim(),
                                    AckNo: (ackNo || '').trim(),
                                    SignedQRCode: (signedQr || '').trim(),
                                    EwbNo: (ewbNo || '').trim()
                                });
                            }
                            return null;
                        } catch (e) { return null; }
                    })();
                ";

                // The scan script prefers values from known element ids and falls back to regex
                // matches on the page text. It returns JSON only when the IRN is exactly 64
                // characters after trimming, and null otherwise. The doubled quotes in the
                // verbatim string become plain quotes in the script, and the i flag makes the id
                // match ignore case.
                for (int i = 0; i < 20; i++)
                {
                    // The wait comes first, so the page gets a second after the upload click
                    // before the first scan; 20 passes give about 20 seconds plus script time.
                    await Task.Delay(1000);
                    // The download handler may already have set a result and closed the window,
                    // and this check ends the loop in that case.
                    if (CapturedResult != null && CapturedResult.Success) break;

                    string scanRes = await browserView.CoreWebView2.ExecuteScriptAsync(scanScript);
                    if (!string.IsNullOrWhiteSpace(scanRes) && scanRes != "null")
                    {
                        // The script's JSON.stringify string comes back JSON-encoded once more;
                        // deserializing it as a string removes that outer layer before parsing.
                        string unescaped = JsonConvert.DeserializeObject<string>(scanRes);
                        EInvoiceResult parsedRes = ResponseInterceptor.ParseGovResponse(unescaped);
                        if (parsedRes != null && parsedRes.Success)
                        {
                            CapturedResult = parsedRes;
                            lblStatus.Text = "IRN & details auto-captured from portal page.";
                            this.DialogResult = true;
                            this.Close();
                            // Without the break the loop would keep running scripts against the
                            // closed window.
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures anywhere in the sequence leave the window open for the manual paths.
                AuditLogger.LogError("EInvoiceBrowserWindow", ex, "Error during automated upload sequence");
                lblStatus.Text = "Use 'Manual Entry / Paste' if automated submission is paused.";
            }
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing before the core exists; a reload fires NavigationCompleted, so
            // auto-fill runs again.
            browserView?.CoreWebView2?.Reload();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Cancel path; CapturedResult is left as it is.
            this.DialogResult = false;
            this.Close();
        }

        private void btnCopyJsonPath_Click(object sender, RoutedEventArgs e)
        {
            // Checks that the file exists on disk, not only that a path was given.
            if (!string.IsNullOrWhiteSpace(_jsonFilePath) && File.Exists(_jsonFilePath))
            {
                // The path is copied as plain text for pasting into the portal's file dialog.
                Clipboard.SetText(_jsonFilePath);
                lblStatus.Text = "Copied JSON file path to clipboard. Press Ctrl+V in portal file dialog.";
                MessageBox.Show(
                    "File path copied to clipboard:\n\n" + _jsonFilePath + "\n\nIn the portal upload dialog, click 'Browse' and press Ctrl+V.",
                    "Path Copied", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show("No JSON file path is associated with this session.", "Notice", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void btnOpenJsonFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // GetDirectoryName gives the folder part of the path; explorer is started only if
                // that folder exists.
                string folder = !string.IsNullOrWhiteSpace(_jsonFilePath) ? Path.GetDirectoryName(_jsonFilePath) : null;
                if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                {
                    System.Diagnostics.Process.Start("explorer.exe", folder);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to open folder: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs the same extraction as the automatic scan, but the script returns a failure object
        /// instead of null, so a missing IRN falls through to the warning below.
        /// </summary>
        private async void btnCaptureFromPage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (browserView?.CoreWebView2 == null)
                {
                    MessageBox.Show("Web view is not ready yet.", "Notice", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Scanning uses whatever page is currently loaded in the browser.
                lblStatus.Text = "🔍 Scanning portal page for IRN & QR Code...";
                
                string extractScript = @"
                    (function() {
                        try {
                            var pageText = document.body ? (document.body.innerText || '') : '';
                            
                            // 1. Search for 64-character hex IRN
                            var irnMatch = pageText.match(/\b([a-fA-F0-9]{64})\b/);
                            
                            // 2. Search for Signed QR code JWT (starts with eyJ)
                            var qrMatch = pageText.match(/\b(eyJ[a-zA-Z0-9_\-]+\.[a-zA-Z0-9_\-]+\.[a-zA-Z0-9_\-]+)\b/);
                            
                            // 3. Search for Ack Number (10-20 digits)
                            var ackMatch = pageText.match(/(?:Ack(?:nowledgement)?(?:\s*No)?[:\s\-]+)(\d{10,20})/i);
                            
                            // 4. Search for E-Way Bill Number (12 digits)
                            var ewbMatch = pageText.match(/(?:E-?Way(?:\s*Bill)?(?:\s*No)?[:\s\-]+)(\d{12})/i);
                            
                            // 5. Check DOM elements directly (labels, inputs, cells)
                            var irnEl = document.querySelector('#hdnIrn, #lblIrn, #txtIrn, td[id*=""Irn"" i]');
                            var qrEl = document.querySelector('#hdnQrCode, #lblQrCode, #txtQrCode, #hdnSignedQr');
                            var ackEl = document.querySelector('#hdnAckNo, #lblAckNo, #txtAckNo');
                            var ewbEl = document.querySelector('#hdnEwbNo, #lblEwbNo, #txtEwbNo');

                            var irn = (irnEl ? (irnEl.value || irnEl.innerText) : '') || (irnMatch ? irnMatch[1] : '');
                            var signedQr = (qrEl ? (qrEl.value || qrEl.innerText) : '') || (qrMatch ? qrMatch[1] : '');
                            var ackNo = (ackEl ? (ackEl.value || ackEl.innerText) : '') || (ackMatch ? ackMatch[1] : '');
                            var ewbNo = (ewbEl ? (ewbEl.value || ewbEl.innerText) : '') || (ewbMatch ? ewbMatch[1] : '');

                            if (irn && irn.trim().length === 64) {
                                return JSON.stringify({
                                    Success: true,
                                    Irn: irn.trim(),
                                    AckNo: (ackNo || '').trim(),
                                    SignedQRCode: (signedQr || '').trim(),
                                    EwbNo: (ewbNo || '').trim()
                                });
                            }
                            return JSON.stringify({ Success: false, Error: 'No 64-character IRN found on page yet.' });
                        } catch (err) {
                            return JSON.stringify({ Success: false, Error: err.message });
                        }
                    })();
                ";

                string resultJson = await browserView.CoreWebView2.ExecuteScriptAsync(extractScript);
                if (!string.IsNullOrWhiteSpace(resultJson) && resultJson != "null")
                {
                    // Removes the outer JSON string layer, as in the automatic scan.
                    string unescaped = JsonConvert.DeserializeObject<string>(resultJson);
                    EInvoiceResult res = ResponseInterceptor.ParseGovResponse(unescaped);
                    if (res != null && res.Success)
                    {
                        CapturedResult = res;
                        // The scan only accepts a 64-character IRN, so the first 16 characters
                        // always exist here.
                        lblStatus.Text = "Captured from portal page (IRN: " + res.Irn.Substring(0, 16) + "...)";
                        MessageBox.Show(
                            string.Format("IRN and Details captured from portal page!\n\nIRN: {0}\nAck No: {1}\nE-Way Bill: {2}", 
                                res.Irn, res.AckNo, string.IsNullOrEmpty(res.EwbNo) ? "N/A" : res.EwbNo),
                            "Capture Successful", MessageBoxButton.OK, MessageBoxImage.Information);
                        this.DialogResult = true;
                        this.Close();
                        return;
                    }
                }

                // Reached on an empty result, a failed parse or a failure object; the script's own
                // error text is not shown.
                lblStatus.Text = "IRN not found on page. If you uploaded a file, download the Ack file and click 'Import Ack File'.";
                MessageBox.Show(
                    "Could not find a 64-character IRN on the current page yet.\n\nPlease ensure you have submitted the invoice or bulk upload on the portal, or download the acknowledgment file and use 'Import Ack File'.",
                    "Scan Result", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error reading from page: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Checks the clipboard first: Yes imports the clipboard result, Cancel stops, and No, or
        /// clipboard text that does not parse, falls through to the file picker.
        /// </summary>
        private void btnImportAck_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 1. Check Clipboard first
                if (Clipboard.ContainsText())
                {
                    string clipText = Clipboard.GetText();
                    // Any clipboard text is tried; ParseGovResponse decides whether it holds an
                    // acknowledgment.
                    EInvoiceResult clipRes = ResponseInterceptor.ParseGovResponse(clipText);
                    if (clipRes != null && clipRes.Success)
                    {
                        MessageBoxResult confirm = MessageBox.Show(
                            string.Format("Found valid Government Acknowledgment in Clipboard!\n\nIRN: {0}\nAck No: {1}\nSigned QR: {2}\nE-Way Bill: {3}\n\nWould you like to import this from clipboard now?", 
                                clipRes.Irn, clipRes.AckNo, string.IsNullOrEmpty(clipRes.SignedQRCode) ? "Not present" : "Detected", string.IsNullOrEmpty(clipRes.EwbNo) ? "None" : clipRes.EwbNo),
                            "Clipboard Data Detected", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                        
                        if (confirm == MessageBoxResult.Yes)
                        {
                            CapturedResult = clipRes;
                            lblStatus.Text = "Imported from clipboard (IRN: " + clipRes.Irn.Substring(0, 16) + "...)";
                            this.DialogResult = true;
                            this.Close();
                            return;
                        }
                        else if (confirm == MessageBoxResult.Cancel)
                        {
                            return;
                        }
                    }
                }

                // 2. Fallback to File Dialog
                OpenFileDialog dlg = new OpenFileDialog
                {
                    Title = "Select Government Acknowledgment JSON / File",
                    Filter = "GST Portal Response (*.json;*.txt)|*.json;*.txt|All Files (*.*)|*.*"
                };
                // ShowDialog returns true only when the user confirms a file.
                if (dlg.ShowDialog() == true)
                {
                    // The whole file is read as text and given to the same parser as the clipboard
                    // text.
                    string fileContent = File.ReadAllText(dlg.FileName);
                    EInvoiceResult result = ResponseInterceptor.ParseGovResponse(fileContent);
                    if (result != null && result.Success)
                    {
                        CapturedResult = result;
                        // Substring(0, 16) needs an IRN of at least 16 characters; a shorter one
                        // throws and ends in the import error box.
                        lblStatus.Text = "Successfully imported Acknowledgment (IRN: " + result.Irn.Substring(0, 16) + "...)";
                        MessageBox.Show(
                            string.Format("Acknowledgment successfully imported!\n\nIRN: {0}\nAck No: {1}\nSigned QR: {2}", 
                                result.Irn, result.AckNo, string.IsNullOrEmpty(result.SignedQRCode) ? "N/A" : "Present"),
                            "Import Successful", MessageBoxButton.OK, MessageBoxImage.Information);
                        this.DialogResult = true;
                        this.Close();
                    }
                    else
                    {
                        MessageBox.Show("Could not find a valid IRN or Signed QR Code in the selected file.", "Invalid Response File", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error importing file: " + ex.Message, "Import Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Any clipboard text is passed to the manual dialog as a starting value; only a true
        /// dialog result with a non-null result is accepted.
        /// </summary>
        private void btnManualEntry_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string initialPaste = Clipboard.ContainsText() ? Clipboard.GetText() : null;
                // Owner keeps the dialog centred over this window and above it.
                dlgManualAckEntry dlg = new dlgManualAckEntry(initialPaste);
                dlg.Owner = this;
                if (dlg.ShowDialog() == true && dlg.CapturedResult != null)
                {
                    CapturedResult = dlg.CapturedResult;
                    lblStatus.Text = "Manually applied (IRN: " + CapturedResult.Irn.Substring(0, 16) + "...)";
                    this.DialogResult = true;
                    this.Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error opening manual entry dialog: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads the bill's JSON and builds a form-fill script for the current page; each value is
        /// taken from a flat key first, then from a nested section, then from a default.
        /// </summary>
        private async void btnFillWebForm_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_jsonFilePath) || !File.Exists(_jsonFilePath))
                {
                    MessageBox.Show("No active document JSON payload is available to populate the web form.", "Document Not Found", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                string jsonContent = File.ReadAllText(_jsonFilePath);
                JObject jObj = JObject.Parse(jsonContent);

                // A missing token casts to null and moves to the next choice. For example, with no
                // "docNo" but DocDtls.No set to "B12", docNo is "B12"; with neither, it is the
                // bill number, or else empty.
                string docType = (string)jObj["docType"] ?? (string)jObj["DocDtls"]?["Typ"] ?? "INV";
                string docNo = (string)jObj["docNo"] ?? (string)jObj["DocDtls"]?["No"] ?? _billNo ?? "";
                // The "/" in the format is the current culture's date separator, so the default
                // date follows the system separator.
                string docDate = (string)jObj["docDate"] ?? (string)jObj["DocDtls"]?["Dt"] ?? DateTime.Today.ToString("dd/MM/yyyy");
                string fromGstin = (string)jObj["fromGstin"] ?? (string)jObj["SellerDtls"]?["Gstin"] ?? _gstin ?? "";
                string toGstin = (string)jObj["toGstin"] ?? (string)jObj["BuyerDtls"]?["Gstin"] ?? "URP";
                // A nullable cast gives null for a missing token; a value that cannot convert
                // throws and ends in the autofill error box. 560001 is used only when both keys
                // are absent.
                int fromPin = (int?)jObj["fromPincode"] ?? (int?)jObj["SellerDtls"]?["Pin"] ?? 560001;
                int toPin = (int?)jObj["toPincode"] ?? (int?)jObj["BuyerDtls"]?["Pin"] ?? 560001;
                
                // Amounts default to 0 when neither key is present.
                decimal totalVal = (decimal?)jObj["totInvValue"] ?? (decimal?)jObj["ValDtls"]?["TotInvVal"] ?? 0m;
                decimal cgstVal = (decimal?)jObj["cgstValue"] ?? (decimal?)jObj["ValDtls"]?["CgstVal"] ?? 0m;
                decimal sgstVal = (decimal?)jObj["sgstValue"] ?? (decimal?)jObj["ValDtls"]?["SgstVal"] ?? 0m;
                decimal igstVal = (decimal?)jObj["igstValue"] ?? (decimal?)jObj["ValDtls"]?["IgstVal"] ?? 0m;
                
                string vehNo = (string)jObj["vehicleNo"] ?? (string)jObj["EwbDtls"]?["VehNo"] ?? "";
                // Defaults to 25 when neither distance key is present.
                int dist = (int?)jObj["transDistance"] ?? (int?)jObj["EwbDtls"]?["Distance"] ?? 25;

                string script = PortalScriptHelper.GetFillWebFormScript(
                    docType, docNo, docDate, fromGstin, toGstin, fromPin, toPin,
                    totalVal, cgstVal, sgstVal, igstVal, vehNo, dist);

                // The script runs in whatever page is loaded; nothing checks which page that is.
                await browserView.CoreWebView2.ExecuteScriptAsync(script);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to autofill web form: " + ex.Message, "Autofill Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Setting the field to null also makes any tick still awaiting a check fail its IsEnabled
        /// test, so no upload starts after close.
        /// </summary>
        private void EInvoiceBrowserWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                _loginDetectTimer?.Stop();
                _loginDetectTimer = null;
                if (browserView != null)
                {
                    // Detached before Dispose so no navigation event reaches the window after it
                    // has closed; any error during cleanup is ignored.
                    browserView.NavigationCompleted -= BrowserView_NavigationCompleted;
                    browserView.Dispose();
                    GC.SuppressFinalize(browserView);
                }
            }
            catch { }
        }
    }
}
