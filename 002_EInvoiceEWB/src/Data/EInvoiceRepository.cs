using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using EInvoiceEWB.Models;

namespace EInvoiceEWB.Data
{
    /// <summary>
    /// Tally-Style Repository Manager.
    /// Strictly implements Financial Year separations (from 1st April to 31st March).
    /// Stores records in structured folder paths: \Data\[GSTIN]\FY_2026_2027\einvoices.json.
    /// </summary>
    public static class EInvoiceRepository
    {
        private static readonly object _fileLock = new object();
        /// <summary>
        /// Keys join GSTIN and FY; lookups ignore case, so "abc_FY_2025_2026" and
        /// "ABC_FY_2025_2026" share one entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<EInvoiceResult>> _cache = new ConcurrentDictionary<string, List<EInvoiceResult>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Calculates the exact Financial Year string key based on the GST calendar year (April 1 to March 31).
        /// Example: Feb 10, 2026 -> "FY_2025_2026" (since Feb belongs to the financial year that started on April 1, 2025).
        /// Example: May 15, 2026 -> "FY_2026_2027" (since May belongs to the financial year starting April 1, 2026).
        /// </summary>
        public static string GetFinancialYearKey(DateTime docDate)
        {
            // January to March belong to the year that began the previous April, e.g. 10 Feb 2026
            // gives startYear 2025.
            int startYear = docDate.Month >= 4 ? docDate.Year : docDate.Year - 1;
            int endYear = startYear + 1;
            return string.Format("FY_{0}_{1}", startYear, endYear);
        }

        /// <summary>
        /// Gets or creates the dedicated folder path for a specific Company GSTIN and Financial Year.
        /// Path structure: \plugins\EInvoiceEWB\Data\[GSTIN]\FY_2026_2027\
        /// </summary>
        public static string GetDataDirectory(string gstin, string fyKey)
        {
            string baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppDomain.CurrentDomain.BaseDirectory;
            // The folder name is trimmed and upper-cased, so GSTINs differing only in case or
            // spacing share one file, while the cache key uses the raw value.
            string safeGstin = !string.IsNullOrWhiteSpace(gstin) ? gstin.Trim().ToUpperInvariant() : "DEFAULT_COMPANY";
            
            string folderPath = Path.Combine(baseDir, "Data", safeGstin, fyKey);
            if (!Directory.Exists(folderPath))
            {
                // Called on every path lookup, so even a read creates the year folder.
                Directory.CreateDirectory(folderPath);
            }
            return folderPath;
        }

        private static string GetJsonFilePath(string gstin, string fyKey)
        {
            return Path.Combine(GetDataDirectory(gstin, fyKey), "einvoices.json");
        }

        /// <summary>
        /// Loads all bills from the current Financial Year database file into high-speed in-memory cache.
        /// A file that cannot be read gives an empty list that is not cached, or, for the writers,
        /// throws, so that no save writes over the records the file still holds.
        /// </summary>
        public static List<EInvoiceResult> GetAllByFinancialYear(string gstin, string fyKey, bool throwOnReadError = false)
        {
            string cacheKey = $"{gstin}_{fyKey}";
            // Returns the shared cached list itself, not a copy. The writers change a copy and
            // cache it in its place, so a list once returned is never changed.
            if (_cache.TryGetValue(cacheKey, out var cached))
            {
                return cached;
            }

            // Lock is taken only after the cache miss, so two threads may both read the file; each
            // reads it under the lock, so the later one's list matches the file as last written.
            lock (_fileLock)
            {
                try
                {
                    string filePath = GetJsonFilePath(gstin, fyKey);
                    if (File.Exists(filePath))
                    {
                        string json = File.ReadAllText(filePath);
                        var loaded = JsonConvert.DeserializeObject<List<EInvoiceResult>>(json);
                        if (loaded != null)
                        {
                            _cache[cacheKey] = loaded;
                            return loaded;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[EInvoiceRepository] Error reading FY records: " + ex.Message);
                    if (throwOnReadError) throw;
                    return new List<EInvoiceResult>();
                }

                var empty = new List<EInvoiceResult>();
                _cache[cacheKey] = empty;
                return empty;
            }
        }

        /// <summary>
        /// Locates a specific record by exact BillNo. 
        /// Since BillNo resets annually in Tally, this searches INSIDE the specific Financial Year directory 
        /// corresponding to the bill's date (completely isolating it from other years).
        /// </summary>
        public static EInvoiceResult GetByBillNo(string gstin, DateTime billDate, string billNo)
        {
            if (string.IsNullOrWhiteSpace(billNo)) return null;

            string fyKey = GetFinancialYearKey(billDate);
            List<EInvoiceResult> yearData = GetAllByFinancialYear(gstin, fyKey);
            
            // BillNo is matched trimmed and case-insensitively, but only within the FY of
            // billDate.
            return yearData.FirstOrDefault(r => string.Equals(r.BillNo?.Trim(), billNo.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Saves or updates a single record securely into its corresponding financial year workspace.
        /// Throws, after logging, when the year file cannot be read or written.
        /// </summary>
        public static void SaveOrUpdate(string gstin, EInvoiceResult record)
        {
            if (record == null || string.IsNullOrWhiteSpace(record.BillNo)) return;

            // An explicit FinancialYear wins; otherwise the FY comes from GeneratedAt, which every
            // caller sets to the bill date, so GetByBillNo searches the same year.
            string fyKey = !string.IsNullOrWhiteSpace(record.FinancialYear) ? record.FinancialYear : GetFinancialYearKey(record.GeneratedAt);
            record.FinancialYear = fyKey;

            lock (_fileLock)
            {
                try
                {
                    string cacheKey = $"{gstin}_{fyKey}";
                    // Safe to call under the held lock because C# locks are reentrant on the same
                    // thread.
                    List<EInvoiceResult> yearData = new List<EInvoiceResult>(GetAllByFinancialYear(gstin, fyKey, true));

                    int existingIdx = yearData.FindIndex(r => string.Equals(r.BillNo?.Trim(), record.BillNo.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (existingIdx >= 0)
                    {
                        // Replacement keeps the record's position, so file order stays insertion
                        // order.
                        yearData[existingIdx] = record; // Update existing matching bill no
                    }
                    else
                    {
                        yearData.Add(record); // Insert new record
                    }

                    string filePath = GetJsonFilePath(gstin, fyKey);
                    string json = JsonConvert.SerializeObject(yearData, Formatting.Indented);
                    // The change is made on a copy that replaces the cached list only once the file
                    // is written, so readers never see a list being changed and a failed write
                    // leaves the cache as the file is.
                    File.WriteAllText(filePath, json);

                    _cache[cacheKey] = yearData;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[EInvoiceRepository] Error saving record: " + ex.Message);
                    throw;
                }
            }
        }

        /// <summary>Filters FY records to fetch only pending/failed IRN tasks for Manual Verification UI tab.</summary>
        public static List<EInvoiceResult> GetPendingQueue(string gstin)
        {
            // The FY containing today and the one before it are scanned, so items left pending when
            // a new FY starts are still retried.
            string currentFy = GetFinancialYearKey(DateTime.Now);
            string previousFy = GetFinancialYearKey(DateTime.Now.AddYears(-1));
            var records = GetAllByFinancialYear(gstin, previousFy).Concat(GetAllByFinancialYear(gstin, currentFy));
            // Status values are compared exactly and case-sensitively.
            return records.Where(r => r.Status == "Pending_EInvoice" || r.Status == "Failed").ToList();
        }

        /// <summary>Deletes a record from the file by BillNo and Date.</summary>
        public static bool DeleteRecord(string gstin, DateTime billDate, string billNo)
        {
            if (string.IsNullOrWhiteSpace(billNo)) return false;

            string fyKey = GetFinancialYearKey(billDate);
            lock (_fileLock)
            {
                try
                {
                    string cacheKey = $"{gstin}_{fyKey}";
                    List<EInvoiceResult> yearData = new List<EInvoiceResult>(GetAllByFinancialYear(gstin, fyKey, true));
                    // Removes every record with the matching BillNo, not just the first.
                    int removed = yearData.RemoveAll(r => string.Equals(r.BillNo?.Trim(), billNo.Trim(), StringComparison.OrdinalIgnoreCase));
                    
                    if (removed > 0)
                    {
                        string filePath = GetJsonFilePath(gstin, fyKey);
                        string json = JsonConvert.SerializeObject(yearData, Formatting.Indented);
                        // As in SaveOrUpdate, the copy is cached only after the write, so a failed
                        // write leaves cache and file in step.
                        File.WriteAllText(filePath, json);
                        _cache[cacheKey] = yearData;
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[EInvoiceRepository] Error deleting record: " + ex.Message);
                }
            }
            return false;
        }

        public static void InvalidateCache()
        {
            // Clears every company and year; the next read reloads from disk.
            _cache.Clear();
        }
    }
}
