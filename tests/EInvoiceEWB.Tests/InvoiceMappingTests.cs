/*
 * Runs InvoiceToGovMapper.MapSalesBillToGovJson and then EInvoiceValidator.ValidatePayload on its
 * result, and checks how EInvoiceRepository stores and finds bills. Map builds a same-state bill
 * (seller and buyer both 29) with a total given by the caller. MapInterState passes a total of 0
 * and can add e-way bill details. The repository test writes with SaveOrUpdate, drops the cache
 * and reads back both the pending queue and one bill. The ModuleFilesTest base removes the files
 * and folders these writes create.
 */
using System;
using System.Collections.Generic;
using EInvoiceEWB.Data;
using EInvoiceEWB.Models;
using EInvoiceEWB.Models.GovSchema;
using EInvoiceEWB.Services;
using Xunit;

namespace EInvoiceEWB.Tests
{
    /// <summary>
    /// Bill save (Func "SaveBill"): the mapper and validator as EInvoiceLifecycleHandler joins them,
    /// and the record it stores.
    /// </summary>
    public class InvoiceMappingTests : ModuleFilesTest
    {
        /// <summary>
        /// The first line has no amount, so it is valued at 2 × 500 = 1000. The second carries
        /// taxable_amount 99.99, which equals 3 × 33.33. Together they give the 1099.99 taxable
        /// value checked below.
        /// </summary>
        private static List<object> TwoLineBill()
        {
            return new List<object>
            {
                new Dictionary<string, object> { { "item_name", "Scanner" }, { "hsn_code", "84716070" }, { "qty", 2m }, { "rate", 500m }, { "tax_rate", 18m } },
                new Dictionary<string, object> { { "item_name", "Cable" }, { "hsn_code", "8544" }, { "qty", 3m }, { "rate", 33.33m }, { "taxable_amount", 99.99m }, { "tax_rate", 18m } }
            };
        }

        /// <summary>
        /// The total is passed through so the validator can compare it with the computed one; the
        /// closing false leaves e-way bill details out.
        /// </summary>
        private static Models.GovSchema.GovInvoicePayload Map(string buyerGstin, decimal total)
        {
            return InvoiceToGovMapper.MapSalesBillToGovJson(
                "B-101", new DateTime(2026, 5, 15), "INV",
                "29AABCU9603R1ZJ", "Seller Pvt Ltd", "Seller", "1 Main St", "Bengaluru", "560001",
                buyerGstin, "Buyer Ltd", "Buyer", "2 Market St", "Bengaluru", "560025", "",
                TwoLineBill(), 0m, total, false);
        }

        [Fact]
        public void SameStateBillSplitsTaxAndPassesValidation()
        {
            // Both GSTINs start with 29, so the place of supply is expected as "29" and tax is
            // split. 1000 × 9% = 90 per side. 99.99 × 9% = 8.9991, which is expected as 9. 1099.99
            // + 180 + 18 = 1297.99.
            var payload = Map("29AAACC1206D1ZC", 1297.99m);

            Assert.Equal("29", payload.BuyerDtls.Pos);
            // Serial numbers are expected as strings counting from 1 in line order.
            Assert.Equal(new[] { "1", "2" }, payload.ItemList.ConvertAll(i => i.SlNo));
            Assert.Equal(90m, payload.ItemList[0].CgstAmt);
            Assert.Equal(90m, payload.ItemList[0].SgstAmt);
            Assert.Equal(9m, payload.ItemList[1].CgstAmt);
            Assert.Equal(0m, payload.ItemList[1].IgstAmt);
            Assert.Equal(1099.99m, payload.ValDtls.AssVal);
            Assert.Equal(1297.99m, payload.ValDtls.TotInvVal);
            Assert.True(EInvoiceValidator.ValidatePayload(payload).IsValid);

            // 1300 disagrees with the 1297.99 worked out from the lines, so validation must fail
            // with the mismatch message.
            var wrongTotal = EInvoiceValidator.ValidatePayload(Map("29AAACC1206D1ZC", 1300m));
            Assert.False(wrongTotal.IsValid);
            Assert.StartsWith("Mathematical Mismatch", wrongTotal.ErrorMessage);
        }

        /// <summary>
        /// A null HSN leaves the key out of the dictionary instead of storing null, so the mapper
        /// sees the field as missing.
        /// </summary>
        private static Dictionary<string, object> Line(string hsn, decimal qty)
        {
            var line = new Dictionary<string, object> { { "item_name", "Scanner" }, { "qty", qty }, { "rate", 500m }, { "tax_rate", 18m } };
            if (hsn != null)
            {
                line["hsn_code"] = hsn;
            }
            return line;
        }

        /// <summary>Mumbai (27) to Chennai (33), total left to the mapper, as a host without one sends it.</summary>
        private static GovInvoicePayload MapInterState(Dictionary<string, object> line, bool includeEwb = false, string vehicleNo = null, int distanceKm = 0)
        {
            return InvoiceToGovMapper.MapSalesBillToGovJson(
                "B-202", new DateTime(2026, 5, 15), "INV",
                SellerGstin, "Seller Pvt Ltd", "Seller", "1 Dock Rd", "Mumbai", "400001",
                BuyerGstin, "Buyer Ltd", "Buyer", "2 Anna Salai", "Chennai", "600001", "",
                new List<object> { line }, 0m, 0m, includeEwb, vehicleNo, null, null, distanceKm);
        }

        [Fact]
        public void InterStateBillTakesIgstOnlyAndRefusesMissingHsnOrZeroQuantity()
        {
            // 2 × 500 = 1000 at 18% IGST gives 180 and 1180 in total. This is derived by the
            // mapper even though 0 is passed as the total. With includeEwb false, no EWB block is
            // expected.
            var payload = MapInterState(Line("8471", 2m));

            Assert.Equal("33", payload.BuyerDtls.Pos);
            Assert.Equal(180m, payload.ItemList[0].IgstAmt);
            Assert.Equal(0m, payload.ItemList[0].CgstAmt + payload.ItemList[0].SgstAmt);
            Assert.Equal(180m, payload.ValDtls.IgstVal);
            Assert.Equal(0m, payload.ValDtls.CgstVal + payload.ValDtls.SgstVal);
            Assert.Equal(1180m, payload.ValDtls.TotInvVal);
            Assert.Null(payload.EwbDtls);
            Assert.True(EInvoiceValidator.ValidatePayload(payload).IsValid);

            // Both validation messages name the item, and each failing payload is otherwise
            // identical to the valid one.
            var noHsn = EInvoiceValidator.ValidatePayload(MapInterState(Line(null, 2m)));
            Assert.False(noHsn.IsValid);
            Assert.Equal("HSN Code is mandatory for 'Scanner'.", noHsn.ErrorMessage);

            var zeroQty = EInvoiceValidator.ValidatePayload(MapInterState(Line("8471", 0m)));
            Assert.False(zeroQty.IsValid);
            Assert.Equal("Quantity for 'Scanner' must be greater than zero.", zeroQty.ErrorMessage);
        }

        [Fact]
        public void EwbDetailsTakeUpperCasedVehicleAndPinDistanceWhenNoneIsGiven()
        {
            // A distance of 0 means none is given, so the distance is expected to be computed from
            // PINs 400001 and 600001. Transport mode "1" is expected whenever a vehicle is given.
            var byPin = MapInterState(Line("8471", 2m), true, " mh12ab1234 ").EwbDtls;

            Assert.Equal("MH12AB1234", byPin.VehNo);
            Assert.Equal("1", byPin.TransMode);
            // Mumbai to Chennai is about 1,030 km in a straight line.
            Assert.InRange(byPin.Distance, 950, 1100);
            // A given distance is expected unchanged, with no PIN lookup.
            Assert.Equal(120, MapInterState(Line("8471", 2m), true, "MH12AB1234", 120).EwbDtls.Distance);
        }

        [Fact]
        public void QueuedBillIsFoundByTrimmedNumberInAnyCaseAndReplacedOnResave()
        {
            DateTime billDate = DateTime.Today;
            // Success follows the status, true only for "Generated". GeneratedAt is the bill date,
            // so the lookup by date below hits the same financial year.
            EInvoiceResult Stored(string billNo, string status, decimal total) => new EInvoiceResult
            {
                Success = status == "Generated",
                Status = status,
                BillNo = billNo,
                SellerGstin = SellerGstin,
                BuyerGstin = BuyerGstin,
                TotalInvoiceValue = total,
                GeneratedAt = billDate,
                ErrorMessage = "Queued: Portal session inactive/offline"
            };

            // B-303 is saved twice as pending. The second save must replace the first, so exactly
            // one queued entry with the later total, 1416, is expected. B-304 is generated and
            // must stay out of the queue.
            EInvoiceRepository.SaveOrUpdate(SellerGstin, Stored("B-303", "Pending_EInvoice", 1180m));
            EInvoiceRepository.SaveOrUpdate(SellerGstin, Stored("B-304", "Generated", 590m));
            EInvoiceRepository.SaveOrUpdate(SellerGstin, Stored("B-303", "Pending_EInvoice", 1416m));
            // Read back from the file, not the cache.
            EInvoiceRepository.InvalidateCache();

            var queued = Assert.Single(EInvoiceRepository.GetPendingQueue(SellerGstin));
            Assert.Equal("B-303", queued.BillNo);
            Assert.Equal(1416m, queued.TotalInvoiceValue);

            // The bill number is padded and lower-cased to check that the lookup trims it and
            // ignores case.
            var found = EInvoiceRepository.GetByBillNo(SellerGstin, billDate, " b-303 ");
            Assert.NotNull(found);
            Assert.Equal("Pending_EInvoice", found.Status);
            Assert.Equal(EInvoiceRepository.GetFinancialYearKey(billDate), found.FinancialYear);
        }
    }
}
