/*
 * Exercises the e-invoice record store from end to end. Store writes a generated or pending result
 * through EInvoiceRepository.SaveOrUpdate. The tests read it back either through the plugin's Func
 * entry point or through the repository's lookup, delete and pending-queue calls. Lookups take the
 * seller GSTIN and a bill date, and the tests expect a record to be found only under the financial
 * year of the date it was stored with. SellerGstin and BuyerGstin come from the ModuleFilesTest
 * base.
 */
using System;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using EInvoiceEWB.Data;
using EInvoiceEWB.Models;
using Xunit;

namespace EInvoiceEWB.Tests
{
    /// <summary>
    /// Record query (Func "GetEInvoiceRecord") and the financial-year rules of the repository that
    /// the edit and delete pre-checks rest on.
    /// </summary>
    public class RecordQueryTests : ModuleFilesTest
    {
        private const string Irn = "a5c12dca80e743321740b001fd70953e8738d109865d28ba4013750f2046f229";

        /// <summary>
        /// When generated is false, every portal field (IRN, acknowledgement, QR and e-way bill)
        /// stays null and the status is the pending one, which makes a queue entry rather than a
        /// finished record. GeneratedAt takes the bill date, and the year tests below expect
        /// lookups by that date to find the record.
        /// </summary>
        private static void Store(string billNo, DateTime billDate, bool generated)
        {
            EInvoiceRepository.SaveOrUpdate(SellerGstin, new EInvoiceResult
            {
                Success = generated,
                Status = generated ? "Generated" : "Pending_EInvoice",
                BillNo = billNo,
                SellerGstin = SellerGstin,
                BuyerGstin = BuyerGstin,
                GeneratedAt = billDate,
                Irn = generated ? Irn : null,
                AckNo = generated ? "112010456789" : null,
                AckDate = generated ? "10-02-2026 14:30" : null,
                SignedQRCode = generated ? "eyJhbGciOiJSUzI1NiJ9.eyJkYXRhIjoiMSJ9.c2ln" : null,
                EwbNo = generated ? "123456789012" : null,
                EwbValidUntil = generated ? "11-02-2026 23:59" : null
            });
        }

        /// <summary>Asks the module as the host does: a dynamic bag handed to Func and read back.</summary>
        private static dynamic Query(string billNo, DateTime billDate)
        {
            dynamic query = new ExpandoObject();
            query.Action = "GetEInvoiceRecord";
            query.BillNo = billNo;
            query.BillDate = billDate;
            query.SellerGstin = SellerGstin;
            // GetUninitializedObject builds the plugin without running any constructor, so Func
            // runs on an instance whose fields hold only default values. Func writes its answer
            // back into the same dynamic object, which is why query is returned.
            var plugin = (EInvoiceEWBPlugin)FormatterServices.GetUninitializedObject(typeof(EInvoiceEWBPlugin));
            plugin.Func(query);
            return query;
        }

        [Fact]
        public void GeneratedRecordComesBackInHostFormatOtherBillsAreNotFound()
        {
            var billDate = new DateTime(2026, 2, 10);
            Store("G-11", billDate, true);
            Store("G-12", billDate, false);

            // Func formats the stored fields for the host: the acknowledgement number and date are
            // joined into one text, and the e-way bill number and validity into another.
            dynamic answer = Query("G-11", billDate);
            Assert.True((bool)answer.Found);
            Assert.Equal(Irn, (string)answer.Irn);
            Assert.Equal("Ack No: 112010456789 | Date: 10-02-2026 14:30", (string)answer.AckNoDate);
            Assert.Equal("eyJhbGciOiJSUzI1NiJ9.eyJkYXRhIjoiMSJ9.c2ln", (string)answer.SignedQr);
            Assert.Equal("E-Way Bill No: 123456789012 | Valid Until: 11-02-2026 23:59", (string)answer.EwbDetails);

            // A pending record answers Found false, just like a bill that was never stored.
            Assert.False((bool)Query("G-12", billDate).Found);
            Assert.False((bool)Query("G-99", billDate).Found);
        }

        [Theory]
        [InlineData(2026, 2, 10, "FY_2025_2026")]
        [InlineData(2026, 3, 31, "FY_2025_2026")]
        [InlineData(2026, 4, 1, "FY_2026_2027")]
        [InlineData(2026, 5, 15, "FY_2026_2027")]
        public void FinancialYearRunsFromAprilToMarch(int year, int month, int day, string expected)
        {
            // A date in February, or on the last day of March, of year N gives FY_(N-1)_N, while
            // the first of April starts FY_N_(N+1).
            Assert.Equal(expected, EInvoiceRepository.GetFinancialYearKey(new DateTime(year, month, day)));
        }

        [Fact]
        public void BillIsSoughtInItsOwnYearAndDeletedOnce()
        {
            var billDate = new DateTime(2026, 3, 31);
            Store("D-21", billDate, true);

            Assert.NotNull(EInvoiceRepository.GetByBillNo(SellerGstin, billDate, "D-21"));
            // The bill falls on the last day of its year, so asking with the next day's date looks
            // in the following year and finds nothing.
            Assert.Null(EInvoiceRepository.GetByBillNo(SellerGstin, new DateTime(2026, 4, 1), "D-21"));
            // Trailing spaces on the stored bill number don't stop a lookup with the trimmed
            // number.
            Store("D-22   ", billDate, true);
            Assert.NotNull(EInvoiceRepository.GetByBillNo(SellerGstin, billDate, "D-22"));

            // Delete matches the bill number regardless of letter case and surrounding spaces. It
            // returns true only when a record was removed, which is why the second delete below
            // returns false.
            Assert.True(EInvoiceRepository.DeleteRecord(SellerGstin, billDate, " d-21 "));
            EInvoiceRepository.InvalidateCache();
            Assert.Null(EInvoiceRepository.GetByBillNo(SellerGstin, billDate, "D-21"));
            Assert.False(EInvoiceRepository.DeleteRecord(SellerGstin, billDate, "D-21"));
        }

        [Fact]
        public void UnreadableOrUnwritableYearFileIsNeitherOverwrittenNorCached()
        {
            var billDate = new DateTime(2026, 2, 10);
            string yearFile = Path.Combine(EInvoiceRepository.GetDataDirectory(SellerGstin, "FY_2025_2026"), "einvoices.json");
            // The year file is left as truncated JSON. The lookup must give null instead of
            // throwing, and a save must fail instead of replacing the file, as the content check
            // afterward confirms.
            File.WriteAllText(yearFile, "[{\"BillNo\":\"K-1\",");
            Assert.Null(EInvoiceRepository.GetByBillNo(SellerGstin, billDate, "K-1"));
            Assert.ThrowsAny<Exception>(() => Store("K-2", billDate, true));
            Assert.Equal("[{\"BillNo\":\"K-1\",", File.ReadAllText(yearFile));

            File.Delete(yearFile);
            // A directory with the file's name makes the write fail, and the lookup after it shows
            // the failed record was not kept in memory either.
            Directory.CreateDirectory(yearFile);
            Assert.ThrowsAny<Exception>(() => Store("K-3", billDate, true));
            Assert.Null(EInvoiceRepository.GetByBillNo(SellerGstin, billDate, "K-3"));
        }

        [Fact]
        public async Task PendingQueueKeepsLastYearsItemsAndReadsWhileSaving()
        {
            Store("P-1", DateTime.Now.AddYears(-1), false);
            Assert.Equal(new[] { "P-1" }, EInvoiceRepository.GetPendingQueue(SellerGstin).Select(r => r.BillNo));

            // 300 saves (P-2 to P-301) run on a worker thread while the loop below keeps reading
            // the queue, so a read that clashes with a write would throw here.
            var saving = Task.Run(() =>
            {
                for (int i = 0; i < 300; i++) Store("P-" + (i + 2), DateTime.Now, false);
            });
            try
            {
                while (!saving.IsCompleted) EInvoiceRepository.GetPendingQueue(SellerGstin);
            }
            finally
            {
                await saving;
            }
            // 301 is the year-old bill plus the 300 new ones.
            Assert.Equal(301, EInvoiceRepository.GetPendingQueue(SellerGstin).Count);
        }
    }
}
