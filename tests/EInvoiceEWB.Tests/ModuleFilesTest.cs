using System;
using System.IO;
using System.Linq;
using EInvoiceEWB.Data;
using EInvoiceEWB.Services;
using Xunit;

// The repository, settings, audit log and output folders are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EInvoiceEWB.Tests
{
    /// <summary>
    /// Base of tests that make the module write files: on dispose it removes what was absent at the
    /// start (config.json, Data and Logs beside the module, the EInvoice_Output folders) and the
    /// test companies' data folders, and empties the repository cache.
    /// </summary>
    public abstract class ModuleFilesTest : IDisposable
    {
        protected const string SellerGstin = "27AAPFU0939F1ZV";
        protected const string BuyerGstin = "33AAACT2727Q1ZW";

        protected static readonly string ModuleDir = Path.GetDirectoryName(typeof(AuditLogger).Assembly.Location);
        protected static readonly string AppDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "InventoryPlus");
        protected static readonly string OutputDir = Path.Combine(AppDataDir, "EInvoice_Output");

        private readonly string[] _absentAtStart;

        protected ModuleFilesTest()
        {
            string[] watched =
            {
                Path.Combine(ModuleDir, "config.json"),
                Path.Combine(ModuleDir, "Data"),
                Path.Combine(ModuleDir, "Logs"),
                AppDataDir,
                OutputDir,
                Path.Combine(OutputDir, "QR_Codes"),
                Path.Combine(OutputDir, "Ready_To_Upload")
            };
            _absentAtStart = watched.Where(p => !File.Exists(p) && !Directory.Exists(p)).ToArray();
        }

        public virtual void Dispose()
        {
            EInvoiceRepository.InvalidateCache();
            foreach (string gstin in new[] { SellerGstin, BuyerGstin })
            {
                Delete(Path.Combine(ModuleDir, "Data", gstin));
            }
            foreach (string path in _absentAtStart)
            {
                Delete(path);
            }
        }

        protected static void Delete(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            else if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }
}
