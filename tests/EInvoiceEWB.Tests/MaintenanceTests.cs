/*
 * Tests the QR bitmap purge and the financial-year archive of MaintenanceCleanupService. The
 * constructor moves any existing PNGs out of QrCodeService.QrFolder into a uniquely named temp
 * folder. Dispose moves them back, deletes that folder and the zip, and then runs the base cleanup
 * of module files.
 */
using System;
using System.IO;
using System.IO.Compression;
using EInvoiceEWB.Data;
using EInvoiceEWB.Models;
using EInvoiceEWB.Rendering;
using EInvoiceEWB.Services;
using Xunit;

namespace EInvoiceEWB.Tests
{
    /// <summary>Tray and settings maintenance: QR bitmap purge and financial-year archive.</summary>
    public class MaintenanceTests : ModuleFilesTest
    {
        /// <summary>
        /// The GUID keeps the parked folder apart from other runs.
        /// </summary>
        private readonly string _parked = Path.Combine(Path.GetTempPath(), "EInvoiceEWB.Tests." + Guid.NewGuid().ToString("N"));
        private readonly string _zip;

        /// <summary>Moves aside any QR bitmaps already on this machine, which the purge would delete.</summary>
        public MaintenanceTests()
        {
            _zip = _parked + ".zip";
            Directory.CreateDirectory(_parked);
            if (Directory.Exists(QrCodeService.QrFolder))
            {
                foreach (string file in Directory.GetFiles(QrCodeService.QrFolder, "*.png"))
                {
                    File.Move(file, Path.Combine(_parked, Path.GetFileName(file)));
                }
            }
        }

        public override void Dispose()
        {
            // Files go back before the parked folder is deleted, since deleting it would otherwise
            // lose them.
            foreach (string file in Directory.GetFiles(_parked))
            {
                File.Move(file, Path.Combine(QrCodeService.QrFolder, Path.GetFileName(file)));
            }
            Delete(_parked);
            Delete(_zip);
            base.Dispose();
        }

        [Fact]
        public void QrPurgeDeletesOnlyOldBitmapsAndZeroDaysDeletesAll()
        {
            Directory.CreateDirectory(QrCodeService.QrFolder);
            string fresh = Path.Combine(QrCodeService.QrFolder, "fresh.png");
            string old = Path.Combine(QrCodeService.QrFolder, "old.png");
            File.WriteAllBytes(fresh, new byte[] { 1 });
            File.WriteAllBytes(old, new byte[] { 1 });
            // Stamped ahead of the clock, as after a time correction: 0 days must still delete it.
            File.SetLastWriteTime(fresh, DateTime.Now.AddMinutes(10));
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-3));

            // With a 1-day limit, the 3-day-old file goes and the file stamped ahead of the clock
            // stays; 0 days must remove both.
            MaintenanceCleanupService.PurgeTemporaryQrBitmaps(1);
            Assert.True(File.Exists(fresh));
            Assert.False(File.Exists(old));

            MaintenanceCleanupService.PurgeTemporaryQrBitmaps(0);
            Assert.False(File.Exists(fresh));
        }

        [Fact]
        public void ArchiveZipsAnExistingYearAndLeavesAMissingOneAlone()
        {
            // A year with no data must return false and create neither its folder nor the zip.
            Assert.False(MaintenanceCleanupService.ArchiveFinancialYear(SellerGstin, "FY_2019_2020", _zip));
            Assert.False(Directory.Exists(Path.Combine(ModuleDir, "Data", SellerGstin, "FY_2019_2020")));
            Assert.False(File.Exists(_zip));

            // A bill dated 10 February 2026 is expected to fall in FY_2025_2026.
            EInvoiceRepository.SaveOrUpdate(SellerGstin, new EInvoiceResult { Success = true, Status = "Generated", BillNo = "A-31", GeneratedAt = new DateTime(2026, 2, 10) });

            // The GSTIN is passed lower-cased, while the data was saved under the upper-case form.
            Assert.True(MaintenanceCleanupService.ArchiveFinancialYear(SellerGstin.ToLowerInvariant(), "FY_2025_2026", _zip));
            // The zip is expected to hold the year's bills as an einvoices.json entry.
            using (ZipArchive archive = ZipFile.OpenRead(_zip))
            using (var reader = new StreamReader(archive.GetEntry("einvoices.json").Open()))
            {
                Assert.Contains("\"A-31\"", reader.ReadToEnd());
            }
        }
    }
}
