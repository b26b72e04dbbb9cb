/*
 * Checks the e-way bill payloads that EwbB2cMapper builds for retail bills and EwbChallanMapper
 * builds for delivery challans. Each test feeds fixed seller details and line dictionaries keyed
 * by strings, then asserts the NicEwbPayload fields. The retail test varies only the buyer state
 * code, to show the CGST/SGST split against IGST. The challan tests vary the sub-supply type,
 * consignee GSTIN and line amount through the Challan helper. The tests share no state.
 */
using System;
using System.Collections.Generic;
using EInvoiceEWB.Models.GovSchema;
using EInvoiceEWB.Services;
using Xunit;

namespace EInvoiceEWB.Tests
{
    /// <summary>E-way bill JSON export of the queue dialog: retail (B2C) bills and delivery challans.</summary>
    public class EwbExportTests
    {
        /// <summary>
        /// The leading 27 is the state that the tests expect as FromStateCode, and the state that
        /// decides whether tax is split or taken as IGST.
        /// </summary>
        private const string SellerGstin = "27AAPFU0939F1ZV";

        /// <summary>
        /// Qty 3 at rate 250.50 gives 751.50, which is the default amount in Challan, so a zero
        /// amount can be checked against qty times rate. The dotted HSN "8471.30" is expected back
        /// as the number 847130.
        /// </summary>
        private static List<object> OneLine(decimal amount)
        {
            return new List<object>
            {
                new Dictionary<string, object> { { "item_name", "Scanner" }, { "hsn_code", "8471.30" }, { "qty", 3m }, { "rate", 250.50m }, { "amount", amount }, { "tax_rate", 18m } }
            };
        }

        /// <summary>
        /// Document number, date, seller and consignee name stay fixed and the consignee address
        /// fields are blank; only the sub-supply type, consignee GSTIN, state code and amount vary.
        /// </summary>
        private static NicEwbPayload Challan(string subSupplyType, string toGstin, string toStateCode, decimal amount = 751.50m)
        {
            return EwbChallanMapper.MapChallanToNicEwb(
                "CH-7", new DateTime(2026, 5, 15), subSupplyType,
                SellerGstin, "Seller", "1 Dock Rd", "Mumbai", "400001",
                toGstin, "Branch", "", "", "", toStateCode, OneLine(amount));
        }

        /// <summary>Seller in Maharashtra (27); a blank buyer state means the seller's.</summary>
        [Theory]
        [InlineData("", 27, 67.5, 0)]
        [InlineData("27", 27, 67.5, 0)]
        [InlineData("29", 29, 0, 135)]
        public void RetailBillGoesToUnregisteredBuyerWithTaxSplitByState(string buyerStateCode, int toState, double cgst, double igst)
        {
            var items = new List<object>
            {
                new Dictionary<string, object> { { "item_name", "Scanner" }, { "hsn_code", "8471" }, { "qty", 2m }, { "rate", 375m }, { "tax_rate", 18m }, { "uom", "pcs" } }
            };

            // The vehicle number is padded and lower-cased so the test can check that it is
            // trimmed and upper-cased.
            var payload = EwbB2cMapper.MapB2cToNicEwb(
                "R-501", new DateTime(2026, 5, 15), SellerGstin, "Seller", "1 Dock Rd", "Mumbai", "400001",
                "Walk-in", "", "", "", buyerStateCode, items, 0m, 0m, " mh12ab1234 ");

            // The retail buyer is given no GSTIN and is expected to be sent as unregistered.
            Assert.Equal("URP", payload.ToGstin);
            Assert.Equal(27, payload.FromStateCode);
            Assert.Equal(toState, payload.ToStateCode);
            // 2 × 375 = 750 taxable, and 18% of it is 135: either 67.5 each as CGST and SGST or
            // 135 as IGST. The total is 885 either way.
            Assert.Equal(750m, payload.TotalValue);
            Assert.Equal((decimal)cgst, payload.CgstValue);
            Assert.Equal((decimal)cgst, payload.SgstValue);
            Assert.Equal((decimal)igst, payload.IgstValue);
            Assert.Equal(885m, payload.TotInvValue);
            // In-state, the 18% line rate is expected as 9 CGST with no IGST; out of state, it is
            // 18 IGST with no CGST.
            Assert.Equal(igst > 0 ? 0m : 9m, payload.ItemList[0].CgstRate);
            Assert.Equal(igst > 0 ? 18m : 0m, payload.ItemList[0].IgstRate);
            Assert.Equal("PCS", payload.ItemList[0].QtyUnit);
            Assert.Equal("MH12AB1234", payload.VehicleNo);
            Assert.Equal("R", payload.VehicleType);
        }

        [Theory]
        [InlineData("3", "3", "Job Work")]
        [InlineData("5", "5", "Exhibition or Demo")]
        [InlineData("8", "8", "Others")]
        [InlineData("11", "11", "Line Sales")]
        [InlineData(null, "4", "Stock Transfer / Delivery Challan")]
        public void ChallanSubSupplyTypeNamesItsDescription(string given, string type, string description)
        {
            // A null sub-supply type is expected to fall back to "4"; every case is expected to
            // have the document type "CHL".
            var payload = Challan(given, "", "27");

            Assert.Equal(type, payload.SubSupplyType);
            Assert.Equal(description, payload.SubSupplyDesc);
            Assert.Equal("CHL", payload.DocType);
        }

        /// <summary>A registered consignee's state comes from its GSTIN; only "URP" uses the given code.</summary>
        [Theory]
        [InlineData("33aaact2727q1zw", "27", "33AAACT2727Q1ZW", 33)]
        [InlineData("URP", "29", "URP", 29)]
        [InlineData("", "27", "URP", 27)]
        public void ChallanConsigneeStateDecidesTaxSplit(string toGstin, string toStateCode, string sentGstin, int toState)
        {
            // A lower-cased GSTIN is expected upper-cased, and its 33 prefix wins over the given
            // "27". 751.50 × 18% = 135.27 as IGST. Split in-state, half is 67.635, which is
            // expected rounded to 67.64 on each side.
            var payload = Challan("4", toGstin, toStateCode);

            Assert.Equal(sentGstin, payload.ToGstin);
            Assert.Equal(toState, payload.ToStateCode);
            if (toState == 27)
            {
                Assert.Equal(67.64m, payload.CgstValue);
                Assert.Equal(0m, payload.IgstValue);
            }
            else
            {
                Assert.Equal(0m, payload.CgstValue);
                Assert.Equal(135.27m, payload.IgstValue);
            }
        }

        [Fact]
        public void ChallanLineOfZeroAmountIsValuedAtQtyTimesRate()
        {
            // With the line amount zero and the consignee blank (so "URP" in state 27), the value
            // must come from 3 × 250.50.
            var payload = Challan("4", "", "27", 0m);

            Assert.Equal(751.50m, payload.ItemList[0].TaxableAmount);
            Assert.Equal(847130, payload.ItemList[0].HsnCode);
            Assert.Equal(751.50m, payload.TotalValue);
            // 751.50 + 67.64 CGST + 67.64 SGST = 886.78, one paisa above 751.50 + 135.27, because
            // each half is rounded on its own.
            Assert.Equal(886.78m, payload.TotInvValue);
        }
    }
}
