using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using EInvoiceEWB.Config;
using EInvoiceEWB.Rendering;

namespace EInvoiceEWB.Services
{
    /// <summary>
    /// Housekeeping run at start-up and from the tray and settings buttons: old logs, temporary QR
    /// bitmaps, portal browser caches and financial-year archives.
    /// </summary>
    public static class MaintenanceCleanupService
    {
        /// <summary>
        /// Cache folders of a WebView2 profile; cookies and local storage stay, so the portal
        /// login survives.
        /// </summary>
        private static readonly string[] _cacheFolderNames = { "Cache", "Code Cache", "GPUCache" };

        /// <summary>
        /// Logs any failure and never throws, so a clean-up problem cannot stop the plug-in.
        /// </summary>
        public static void RunStartupCleanup()
        {
            try
            {
                var settings = EInvoiceSettings.Instance;
                AuditLogger.PurgeOldLogs(settings.LogRetentionDays);

                if (settings.AutoPurgeTempQrBitmaps)
                {
                    PurgeTemporaryQrBitmaps(1);
                }

                // The portal windows keep their browser profiles under the roaming AppData folder.
                string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "InventoryPlus");
                if (Directory.Exists(appData))
                {
                    foreach (string profile in Directory.GetDirectories(appData, "EInvoice_Profile_*"))
                    {
                        foreach (string cache in _cacheFolderNames.SelectMany(name => Directory.GetDirectories(profile, name, SearchOption.AllDirectories)))
                        {
                            try { Directory.Delete(cache, true); }
                            catch (Exception ex) { AuditLogger.LogWarn("MaintenanceCleanupService", "Cache folder in use, skipped: " + cache + " (" + ex.Message + ")"); }
                        }
                    }
                }
                AuditLogger.LogInfo("MaintenanceCleanupService", "Startup cleanup completed.");
            }
            catch (Exception ex)
            {
                AuditLogger.LogError("MaintenanceCleanupService", ex, "Startup cleanup failed");
            }
        }

        /// <summary>
        /// Deletes QR PNGs last written more than days ago; 0 deletes all of them.
        /// </summary>
        public static void PurgeTemporaryQrBitmaps(int days)
        {
            try
            {
                if (!Directory.Exists(QrCodeService.QrFolder)) return;
                DateTime cutOff = DateTime.Now.AddDays(-days);
                foreach (string file in Directory.GetFiles(QrCodeService.QrFolder, "*.png"))
                {
                    if (days <= 0 || File.GetLastWriteTime(file) < cutOff)
                    {
                        File.Delete(file);
                    }
                }
            }
            catch (Exception ex)
            {
                AuditLogger.LogError("MaintenanceCleanupService", ex, "QR bitmap purge failed");
            }
        }

        /// <summary>
        /// Zips one GSTIN's financial-year folder of EInvoiceRepository into archivePath, replacing
        /// an older zip. False when the folder is missing or empty; the folder is not created.
        /// </summary>
        public static bool ArchiveFinancialYear(string gstin, string fyKey, string archivePath)
        {
            try
            {
                // The same path as EInvoiceRepository.GetDataDirectory, which would create it.
                string baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppDomain.CurrentDomain.BaseDirectory;
                string safeGstin = !string.IsNullOrWhiteSpace(gstin) ? gstin.Trim().ToUpperInvariant() : "DEFAULT_COMPANY";
                string folder = Path.Combine(baseDir, "Data", safeGstin, fyKey);
                if (!Directory.Exists(folder) || !Directory.EnumerateFileSystemEntries(folder).Any()) return false;

                if (File.Exists(archivePath)) File.Delete(archivePath);
                ZipFile.CreateFromDirectory(folder, archivePath);
                AuditLogger.LogInfo("MaintenanceCleanupService", "Archived " + folder + " to " + archivePath);
                return true;
            }
            catch (Exception ex)
            {
                AuditLogger.LogError("MaintenanceCleanupService", ex, "Financial year archive failed");
                return false;
            }
        }
    }
}
