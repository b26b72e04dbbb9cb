using System;
using System.Collections.Generic;
using EInvoiceEWB.Services;
using Xunit;

namespace EInvoiceEWB.Tests
{
    public class InvoiceMappingTests
    {
        private static List<object> TwoLineBill()
        {
            return new List<object>
            {
                new Dictionary<string, object> { { "item_name", "Scanner" }, { "hsn_code", "84716070" }, { "qty", 2m }, { "rate", 500m }, { "tax_rate", 18m } },
                new Dictionary<string, object> { { "item_name", "Cable" }, { "hsn_code", "8544" }, { "qty", 3m }, { "rate", 33.33m }, { "taxable_amount", 99.99m }, { "tax_rate", 18m } }
            };
        }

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
            var payload = Map("29AAACC1206D1ZC", 1297.99m);

            Assert.Equal("29", payload.BuyerDtls.Pos);
            Assert.Equal(new[] { "1", "2" }, payload.ItemList.ConvertAll(i => i.SlNo));
            Assert.Equal(90m, payload.ItemList[0].CgstAmt);
            Assert.Equal(90m, payload.ItemList[0].SgstAmt);
            Assert.Equal(9m, payload.ItemList[1].CgstAmt);
            Assert.Equal(0m, payload.ItemList[1].IgstAmt);
            Assert.Equal(1099.99m, payload.ValDtls.AssVal);
            Assert.Equal(1297.99m, payload.ValDtls.TotInvVal);
            Assert.True(EInvoiceValidator.ValidatePayload(payload).IsValid);

            var wrongTotal = EInvoiceValidator.ValidatePayload(Map("29AAACC1206D1ZC", 1300m));
            Assert.False(wrongTotal.IsValid);
            Assert.StartsWith("Mathematical Mismatch", wrongTotal.ErrorMessage);
        }
    }
}
