using System;
using System.Threading;
using EInvoiceEWB.Automation.WebView2;
using EInvoiceEWB.Config;

namespace EInvoiceEWB.Services
{
    /// <summary>
    /// Background timer that asks the portal view every HeartbeatIntervalMinutes whether the
    /// login session is still alive, so the tray and queue know when background submission works.
    /// </summary>
    public class SessionHeartbeatService
    {
        public static SessionHeartbeatService Instance { get; } = new SessionHeartbeatService();

        private readonly object _timerLock = new object();
        private Timer _timer;

        /// <summary>
        /// Does nothing when the heartbeat is switched off in settings or already runs.
        /// </summary>
        public void Start()
        {
            var settings = EInvoiceSettings.Instance;
            if (!settings.EnableSessionHeartbeat) return;

            lock (_timerLock)
            {
                if (_timer != null) return;
                var interval = TimeSpan.FromMinutes(Math.Max(1, settings.HeartbeatIntervalMinutes));
                _timer = new Timer(_ => Beat(), null, interval, interval);
            }
            AuditLogger.LogInfo("SessionHeartbeatService", "Session heartbeat started.");
        }

        /// <summary>
        /// Safe to call twice: the plug-in's two exit hooks may both reach it.
        /// </summary>
        public void Stop()
        {
            lock (_timerLock)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        private static async void Beat()
        {
            try
            {
                await WebView2Manager.Instance.CheckSessionHeartbeatAsync();
            }
            catch (Exception ex)
            {
                AuditLogger.LogError("SessionHeartbeatService", ex, "Heartbeat tick failed");
            }
        }
    }
}
