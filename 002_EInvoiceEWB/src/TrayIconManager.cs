/*
 * Runs a Windows tray icon with a context menu on its own STA background thread, and opens the
 * app's WPF dialogs from that menu. The constructor records the WPF dispatcher and starts the
 * thread. RunTrayMessageLoop then builds the menu and the NotifyIcon, draws the first icon,
 * subscribes to WebView2Manager session changes and pumps WinForms messages. Menu clicks and
 * double-clicks call the Show methods, which marshal onto the recorded dispatcher and show modal
 * windows. Session changes go to UpdateTrayIconState, which redraws a 32x32 icon and frees the
 * previous native handle. Dispose reverses the subscription and releases the icon, its handle and
 * the menu.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using EInvoiceEWB.Automation.WebView2;
using EInvoiceEWB.Views;
using EInvoiceEWB.Services;
using Point = System.Drawing.Point;
using FontStyle = System.Drawing.FontStyle;

namespace EInvoiceEWB
{
    /// <summary>
    /// System Tray Icon Manager for GST Portal visual status & session control.
    /// Shows connection state, active session alerts, and quick-access automation context menu.
    /// </summary>
    public class TrayIconManager : IDisposable
    {
        /// <summary>
        /// These menu and icon fields are assigned on the tray thread, not in the constructor, so
        /// they stay null until RunTrayMessageLoop reaches them; ShowNotification and
        /// UpdateTrayIconState do nothing while the icon is still null.
        /// </summary>
        private NotifyIcon? _notifyIcon;
        private ContextMenuStrip? _contextMenu;
        private ToolStripMenuItem? _statusMenuItem;
        private Thread? _trayThread;
        private System.Windows.Threading.Dispatcher? _wpfDispatcher;

        /// <summary>
        /// Frees the native icon handle that Bitmap.GetHicon creates, which an Icon made by
        /// Icon.FromHandle does not release when disposed.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern bool DestroyIcon(nint handle);

        /// <summary>
        /// Set by the constructor, so the most recently constructed manager is the one exposed; it
        /// stays null until a manager is constructed.
        /// </summary>
        public static TrayIconManager Instance { get; private set; } = null!;
        /// <summary>
        /// Keeps the icon from the last redraw so its native handle can be destroyed when the next
        /// redraw replaces it, or in Dispose.
        /// </summary>
        private Icon? _currentCustomIcon = null;
        /// <summary>
        /// The delegate is kept in a field because Dispose must remove this same instance; a new
        /// lambda would not match and would leave the subscription in place.
        /// </summary>
        private EventHandler<bool>? _sessionStateHandler;

        public TrayIconManager()
        {
            Instance = this;
            // Uses the WPF application's dispatcher when one exists, otherwise the constructing
            // thread's dispatcher; every Show method invokes onto it, so that thread must be
            // running a WPF message loop for dialogs to open.
            _wpfDispatcher = System.Windows.Application.Current != null ? System.Windows.Application.Current.Dispatcher : System.Windows.Threading.Dispatcher.CurrentDispatcher;

            // Initialize tray loop in a dedicated STA thread
            _trayThread = new Thread(RunTrayMessageLoop);
            // WinForms menus and the NotifyIcon need a single-threaded apartment.
            _trayThread.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the process alive once the foreground threads have
            // ended.
            _trayThread.IsBackground = true;
            // Start returns at once, so right after construction the menu and icon may not exist
            // yet.
            _trayThread.Start();
        }

        private void RunTrayMessageLoop()
        {
            try
            {
                _contextMenu = new ContextMenuStrip();
                // Disabled item used only as a status label; UpdateTrayIconState rewrites its text
                // on each state change.
                _statusMenuItem = new ToolStripMenuItem("GST E-Invoice: Inactive (Click to Login)");
                _statusMenuItem.Enabled = false;
                _contextMenu.Items.Add(_statusMenuItem);
                _contextMenu.Items.Add(new ToolStripSeparator());

                // 1. Start Session & Login
                ToolStripMenuItem loginItem = new ToolStripMenuItem("Start Portal Session (Morning Login)");
                // Creates a bold variant of the menu's own font so the login entry stands out from
                // the others.
                loginItem.Font = new Font(_contextMenu.Font, FontStyle.Bold);
                loginItem.Click += (s, e) => ShowLoginWindow();
                _contextMenu.Items.Add(loginItem);

                // 2. Open Bulk Queue dashboard
                ToolStripMenuItem queueItem = new ToolStripMenuItem("Open Bulk E-Invoice Queue...");
                queueItem.Click += (s, e) => ShowQueueWindow();
                _contextMenu.Items.Add(queueItem);

                // 3. Configuration settings
                ToolStripMenuItem settingsItem = new ToolStripMenuItem("Configuration...");
                settingsItem.Click += (s, e) => ShowSettingsWindow();
                _contextMenu.Items.Add(settingsItem);

                // 4. Interactive HTML User Manual
                ToolStripMenuItem helpItem = new ToolStripMenuItem("Help & User Manual...");
                helpItem.Click += (s, e) => Views.dlgUserManual.OpenHtmlManual();
                _contextMenu.Items.Add(helpItem);

                // 5. Cache & QR Cleanup Maintenance
                ToolStripMenuItem cleanupItem = new ToolStripMenuItem("Run Maintenance & Cache Cleanup");
                cleanupItem.Click += (s, e) =>
                {
                    Services.MaintenanceCleanupService.RunStartupCleanup();
                    // The menu can only be opened from the tray icon, so the icon exists whenever
                    // this handler runs; the balloon appears only after the cleanup call returns
                    // and asks for a 3000 ms display.
                    _notifyIcon!.ShowBalloonTip(3000, "Maintenance Completed", "Temporary browser cache and expired QR bitmaps were successfully cleaned.", ToolTipIcon.Info);
                };
                _contextMenu.Items.Add(cleanupItem);

                _contextMenu.Items.Add(new ToolStripSeparator());

                // 6. Session Reset / Logout
                ToolStripMenuItem resetItem = new ToolStripMenuItem("Reset / Logout Session");
                resetItem.Click += (s, e) =>
                {
                    // Marks the session inactive on the manager, then calls the redraw directly so
                    // the status text and red dot update from this click.
                    WebView2Manager.Instance.SetSessionActive(false);
                    UpdateTrayIconState(false);
                };
                _contextMenu.Items.Add(resetItem);

                _notifyIcon = new NotifyIcon
                {
                    ContextMenuStrip = _contextMenu,
                    Visible = true,
                    Text = "InventoryPlus - E-Invoice & E-Way Bill"
                };

                // A double-click on the icon does the same as the bold login item.
                _notifyIcon.DoubleClick += (s, e) => ShowLoginWindow();

                // Initial icon state
                UpdateTrayIconState(false);

                // Subscribe to WebView session active changes; Dispose unsubscribes
                _sessionStateHandler = (s, active) => UpdateTrayIconState(active);
                // Subscribes only after the first draw, so the initial icon is always in the
                // inactive state before any session event can arrive.
                WebView2Manager.Instance.SessionStateChanged += _sessionStateHandler;

                // Start native Windows Message Loop for WinForms components inside this thread
                System.Windows.Forms.Application.Run();
            }
            catch (Exception ex)
            {
                // An exception during menu setup or from the message loop ends the tray thread
                // after this log entry; the icon is not removed here.
                AuditLogger.LogError("TrayIconManager", ex, "TrayIcon message loop error");
            }
        }

        public void ShowLoginWindow()
        {
            // Invoke is synchronous and ShowDialog is modal, so the calling thread, here the tray
            // thread, waits until the window closes.
            _wpfDispatcher!.Invoke(() =>
            {
                try
                {
                    // Passes null for all four constructor arguments when opening the window from
                    // the tray.
                    var loginWindow = new EInvoiceBrowserWindow(null, null, null, null);
                    loginWindow.ShowDialog();
                }
                catch (Exception ex)
                {
                    AuditLogger.LogError("TrayIconManager", ex, "Error showing login window");
                }
            });
        }

        public void ShowQueueWindow()
        {
            _wpfDispatcher!.Invoke(() =>
            {
                try
                {
                    var queueWindow = new dlgEInvoiceQueue();
                    queueWindow.ShowDialog();
                }
                catch (Exception ex)
                {
                    AuditLogger.LogError("TrayIconManager", ex, "Error showing queue window");
                }
            });
        }

        public void ShowSettingsWindow()
        {
            _wpfDispatcher!.Invoke(() =>
            {
                try
                {
                    // Builds the host window in code around the ucEInvoiceSettings control, at
                    // 820x650, centred, with the dark RGB(15, 23, 42) background that also fills
                    // the icon's card slot and badge backings.
                    var settingsWindow = new Window
                    {
                        Title = "E-Invoice & E-Way Bill Configuration",
                        Content = new ucEInvoiceSettings(),
                        Width = 820,
                        Height = 650,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 23, 42))
                    };
                    settingsWindow.ShowDialog();
                }
                catch (Exception ex)
                {
                    AuditLogger.LogError("TrayIconManager", ex, "Error showing settings window");
                }
            });
        }

        public void ShowUserManualWindow()
        {
            _wpfDispatcher!.Invoke(() =>
            {
                try
                {
                    // Opens the manual as a WPF dialog; the Help menu item calls
                    // dlgUserManual.OpenHtmlManual instead.
                    var manualWindow = new dlgUserManual();
                    manualWindow.ShowDialog();
                }
                catch (Exception ex)
                {
                    AuditLogger.LogError("TrayIconManager", ex, "Error showing user manual window");
                }
            });
        }

        public void ShowNotification(string title, string message, ToolTipIcon icon = ToolTipIcon.Info)
        {
            try
            {
                // Shows a balloon for 4000 ms; before the icon exists the null-conditional skips
                // the call, and any exception is ignored.
                _notifyIcon?.ShowBalloonTip(4000, title, message, icon);
            }
            catch { }
        }

        /// <summary>
        /// Renders a custom 32x32 tray icon bitmap on-the-fly:
        /// - Primary Base: Blue (#0EA5E9 to #0284C7) gradient wallet
        /// - Overlaid Connection Indicator: Bright Green (#22C55E) for Connected, Bright Red (#EF4444) for Disconnected
        /// </summary>
        public void UpdateTrayIconState(bool isConnected)
        {
            try
            {
                // Returns early if called before the tray thread has created the icon, so neither
                // the text nor the image changes then.
                if (_notifyIcon == null) return;

                // Update status menu item text
                if (_statusMenuItem != null)
                {
                    // The menu label and the icon tooltip are both set from isConnected before any
                    // drawing starts.
                    _statusMenuItem.Text = isConnected
                        ? "GST E-Invoice: Ready & Active"
                        : "GST E-Invoice: Inactive (Click to Login)";
                }

                _notifyIcon.Text = isConnected
                    ? "GST E-Invoice & E-Way Bill: Connected"
                    : "GST E-Invoice & E-Way Bill: Session Inactive";

                // Everything is drawn into a 32x32 bitmap that is disposed after conversion to an
                // icon handle; only the top-right dot depends on isConnected.
                using (var bmp = new Bitmap(32, 32))
                {
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                        // 1. Transparent background
                        g.Clear(System.Drawing.Color.Transparent);

                        // 2. Blue wallet
                        using (var path = new System.Drawing.Drawing2D.GraphicsPath())
                        {
                            int radius = 3;
                            // Rounded rectangle built from four 6x6 corner arcs: r spans x 2 to 18
                            // and y 7 to 23, so the arcs sit at (2,7), (12,7), (12,17) and (2,17),
                            // each turning 90 degrees, and CloseFigure joins the last arc back to
                            // the first.
                            Rectangle r = new Rectangle(2, 7, 16, 16);
                            path.AddArc(r.X, r.Y, radius * 2, radius * 2, 180, 90);
                            path.AddArc(r.Right - radius * 2, r.Y, radius * 2, radius * 2, 270, 90);
                            path.AddArc(r.Right - radius * 2, r.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
                            path.AddArc(r.X, r.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
                            path.CloseFigure();
                            // The gradient runs vertically from y = 7 to y = 23, the wallet's top
                            // and bottom edges, lightest at the top.
                            using (var brush = new System.Drawing.Drawing2D.LinearGradientBrush(
                                new Point(0, 7), new Point(0, 23),
                                System.Drawing.Color.FromArgb(14, 165, 233),
                                System.Drawing.Color.FromArgb(2, 132, 199)))
                            {
                                g.FillPath(brush, path);
                            }
                        }

                        // 3. White notes
                        using (var noteBrush = new SolidBrush(System.Drawing.Color.FromArgb(240, 255, 255, 255)))
                        {
                            // Two near-opaque white bars with alpha 240, the second shorter and
                            // indented by 2 pixels.
                            g.FillRectangle(noteBrush, 5, 11, 10, 2);
                            g.FillRectangle(noteBrush, 7, 15, 8, 2);
                        }

                        // 4. White flap
                        Point[] flapPath = {
                            new Point(18, 11),
                            new Point(23, 11),
                            new Point(28, 16),
                            new Point(28, 23),
                            new Point(18, 23)
                        };
                        // The flap starts at x = 18, the wallet's right edge, and reaches x = 28
                        // with a sloped corner from (23,11) to (28,16).
                        using (var flapBrush = new SolidBrush(System.Drawing.Color.FromArgb(255, 255, 255)))
                        {
                            g.FillPolygon(flapBrush, flapPath);
                        }

                        // 5. Card slot
                        Point[] slotPath = {
                            new Point(19, 12),
                            new Point(23, 12),
                            new Point(26, 16),
                            new Point(19, 16)
                        };
                        using (var slotBrush = new SolidBrush(System.Drawing.Color.FromArgb(15, 23, 42)))
                        {
                            // The dark slot is drawn over the white flap, so this order of fills
                            // matters.
                            g.FillPolygon(slotBrush, slotPath);
                        }

                        // 6. Clasp
                        using (var metalBrush = new SolidBrush(System.Drawing.Color.FromArgb(203, 213, 225)))
                        {
                            // A 3x3 grey block at (27,20) with a 2x2 yellow block just above it at
                            // (27,17).
                            g.FillRectangle(metalBrush, 27, 20, 3, 3);
                        }
                        using (var yellowClaspBrush = new SolidBrush(System.Drawing.Color.FromArgb(250, 204, 21)))
                        {
                            g.FillRectangle(yellowClaspBrush, 27, 17, 2, 2);
                        }

                        // 7. Bottom flap shadow
                        using (var shadowBrush = new SolidBrush(System.Drawing.Color.FromArgb(51, 65, 85)))
                        {
                            // Dark strip along the bottom at y = 22 to 24, overlapping both the
                            // wallet and the flap.
                            g.FillRectangle(shadowBrush, 10, 22, 11, 2);
                        }

                        // 8. Connection status badge
                        using (var badgeBgBrush = new SolidBrush(System.Drawing.Color.FromArgb(15, 23, 42)))
                        using (var badgeOuterBrush = new SolidBrush(System.Drawing.Color.FromArgb(248, 250, 252)))
                        using (var badgeCenterBrush = new SolidBrush(System.Drawing.Color.FromArgb(2, 132, 199)))
                        {
                            // Bottom-left badge
                            g.FillEllipse(badgeBgBrush, 2, 19, 9, 9);
                            // Each badge is three concentric discs: 9x9 dark, 5x5 light inset by 2
                            // and 3x3 blue inset by 3, all centred at (6.5, 23.5) on the left and
                            // (22.5, 23.5) on the right.
                            g.FillEllipse(badgeOuterBrush, 4, 21, 5, 5);
                            g.FillEllipse(badgeCenterBrush, 5, 22, 3, 3);

                            // Bottom-right badge
                            g.FillEllipse(badgeBgBrush, 18, 19, 9, 9);
                            g.FillEllipse(badgeOuterBrush, 20, 21, 5, 5);
                            g.FillEllipse(badgeCenterBrush, 21, 22, 3, 3);
                        }

                        // 9. Top-right session status indicator (Green/Red dot)
                        Color statusColor = isConnected
                            ? System.Drawing.Color.FromArgb(34, 197, 94) // Premium bright green
                            : System.Drawing.Color.FromArgb(239, 68, 68); // Premium bright red

                        using (var indicatorBgBrush = new SolidBrush(System.Drawing.Color.FromArgb(15, 23, 42)))
                        using (var indicatorBrush = new SolidBrush(statusColor))
                        using (var dotHighlight = new SolidBrush(System.Drawing.Color.FromArgb(220, 255, 255, 255)))
                        {
                            // A 9x9 dark ring at (21,3), a 7x7 status-colour disc inset by 1, then
                            // a 2x2 white highlight near its top-left.
                            g.FillEllipse(indicatorBgBrush, 21, 3, 9, 9);
                            g.FillEllipse(indicatorBrush, 22, 4, 7, 7);
                            g.FillEllipse(dotHighlight, 23, 5, 2, 2);
                        }
                    }

                    // Convert bitmap to icon handle
                    IntPtr hIcon = bmp.GetHicon();
                    // The icon wrapper does not own hIcon, so the handle stays alive until
                    // DestroyIcon is called on it.
                    var iconWrapper = Icon.FromHandle(hIcon);

                    // Dispose previous icon resource if exists
                    if (_currentCustomIcon != null)
                    {
                        // The previous handle is destroyed and its wrapper disposed before the new
                        // icon is assigned, so only one custom handle is held at a time.
                        DestroyIcon(_currentCustomIcon.Handle);
                        _currentCustomIcon.Dispose();
                    }
                    _currentCustomIcon = iconWrapper;
                    // Assigning Icon makes the NotifyIcon show the new image in the tray.
                    _notifyIcon.Icon = iconWrapper;
                }
            }
            catch { }
        }

        public void Dispose()
        {
            // The manager is a singleton that outlives this one, so its event must let go of it.
            if (_sessionStateHandler != null) WebView2Manager.Instance.SessionStateChanged -= _sessionStateHandler;
            // Hiding the icon before disposing it takes it out of the notification area.
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
            }
            if (_currentCustomIcon != null)
            {
                // The last drawn icon's native handle is released here, since disposing its
                // wrapper alone does not free it.
                DestroyIcon(_currentCustomIcon.Handle);
                _currentCustomIcon.Dispose();
            }
            // The menu is disposed last, after the icon that referenced it has been disposed.
            _contextMenu?.Dispose();
        }
    }
}
