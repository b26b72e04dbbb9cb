/*
 * Writes timestamped audit lines to one file per local day under a Logs\Audit folder next to the
 * executing assembly. All writes go through WriteLog, which holds a single lock and swallows its
 * own failures, so logging never throws back to callers. DEBUG and INFO lines are written only
 * while the settings' LogLevel is "Troubleshoot", ignoring case, while WARN and ERROR lines are
 * always written. PurgeOldLogs deletes day files by their last write time, and OpenLogsFolder
 * shows the folder in Explorer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace EInvoiceEWB.Services
{
    public static class AuditLogger
    {
        /// <summary>
        /// Serialises WriteLog so concurrent callers append whole lines to the day file one at a
        /// time.
        /// </summary>
        private static readonly object _logLock = new object();
        
        public static bool IsTroubleshootEnabled
        {
            get
            {
                // Any exception while reading the settings counts as not enabled, so debug and
                // info logging stays off instead of failing the caller.
                try
                {
                    return string.Equals(Config.EInvoiceSettings.Instance.LogLevel, "Troubleshoot", StringComparison.OrdinalIgnoreCase);
                }
                catch { return false; }
            }
        }

        public static string GetLogDirectory()
        {
            string dllPath = Assembly.GetExecutingAssembly().Location;
            // For an assembly at C:\App\x.dll this yields C:\App\Logs\Audit; the app domain base
            // directory is used only when no directory name comes back.
            string baseDir = Path.GetDirectoryName(dllPath) ?? AppDomain.CurrentDomain.BaseDirectory;
            string logDir = Path.Combine(baseDir, "Logs", "Audit");
            // The folder is created on demand by every caller, so deleting it while the app runs
            // is harmless; a failure to create it throws to the caller.
            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }
            return logDir;
        }

        public static void OpenLogsFolder()
        {
            try
            {
                string logDir = GetLogDirectory();
                if (Directory.Exists(logDir))
                {
                    Process.Start("explorer.exe", logDir);
                }
            }
            catch (Exception ex)
            {
                // The failure goes to the audit log itself, which swallows any further error.
                LogError("AuditLogger", ex, "Failed to open logs folder in explorer");
            }
        }

        public static void LogTroubleshoot(string context, string message)
        {
            if (IsTroubleshootEnabled)
            {
                WriteLog("DEBUG", context, message);
            }
        }

        public static void LogInfo(string context, string message)
        {
            // INFO shares the Troubleshoot gate with DEBUG, so in any other level mode only
            // warnings and errors reach the file.
            if (IsTroubleshootEnabled)
            {
                WriteLog("INFO", context, message);
            }
        }

        public static void LogWarn(string context, string message)
        {
            WriteLog("WARN", context, message);
        }

        public static void LogWarning(string context, string message)
        {
            LogWarn(context, message);
        }

        public static void LogError(string context, Exception ex, string details = "")
        {
             // With details "Save failed" and message "x" this gives "Save failed x", a newline,
             // then the stack trace; a null exception leaves only the details, a space and a
             // newline.
             string fullMessage = details + " " + ex?.Message + "\n" + ex?.StackTrace;
             WriteLog("ERROR", context, fullMessage);
        }

        private static void WriteLog(string level, string context, string message)
        {
            try
            {
                lock (_logLock)
                {
                    string logDir = GetLogDirectory();
                    // The name comes from the local date, so lines written after midnight start a
                    // new file.
                    string fileName = string.Format("EInvoiceAudit_{0:yyyy-MM-dd}.log", DateTime.Now);
                    string path = Path.Combine(logDir, fileName);

                    // Each line is "[timestamp with milliseconds] [LEVEL] [context] message" and
                    // ends with the platform newline.
                    string logLine = string.Format("[{0:yyyy-MM-dd HH:mm:ss.fff}] [{1}] [{2}] {3}{4}", 
                        DateTime.Now, level, context, message, Environment.NewLine);

                    File.AppendAllText(path, logLine);
                }
            }
            catch { /* Silent background fallback */ }
        }

        public static void PurgeOldLogs(int retentionDays = 30)
        {
            try
            {
                string logDir = GetLogDirectory();
                if (Directory.Exists(logDir))
                {
                    var files = Directory.GetFiles(logDir, "EInvoiceAudit_*.log");
                    DateTime cutOff = DateTime.Now.AddDays(-retentionDays);
                    foreach (var f in files)
                    {
                        var info = new FileInfo(f);
                        // Age is judged by last write time, not by the date in the file name. With
                        // retentionDays 30, files last written more than 30 days ago are deleted;
                        // 0 deletes every file last written before now.
                        if (info.LastWriteTime < cutOff)
                        {
                            info.Delete();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reported on the console rather than the audit log; one failing file ends the
                // loop, so the remaining files wait for the next purge.
                Console.WriteLine("[AuditLogger] Error purging old logs: " + ex.Message);
            }
        }
    }
}
