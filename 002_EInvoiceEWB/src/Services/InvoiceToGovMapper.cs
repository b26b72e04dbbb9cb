/*
 * Turns one sales bill's header values and item objects into a GovInvoicePayload. The party blocks
 * are filled first, because their state codes decide whether each line carries IGST or CGST plus
 * SGST. Each item line adds its amounts to ValDtls as it is built. The invoice total is taken from
 * the caller or summed from those running totals, and e-way bill details are added last, only on
 * request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using EInvoiceEWB.Models.GovSchema;

namespace EInvoiceEWB.Services
{
    /// <summary>
    /// Builds the NIC e-invoice (schema 1.1) payload of a B2B sales bill. Items are read the same
    /// way as in EwbB2cMapper; the payload is checked afterwards by EInvoiceValidator.
    /// </summary>
    public static class InvoiceToGovMapper
    {
        public static GovInvoicePayload MapSalesBillToGovJson(
            string billNo, DateTime billDate, string docType,
            string sellerGstin, string sellerLegalName, string sellerTradeName, string sellerAddress, string sellerCity, string sellerPin,
            string buyerGstin, string buyerLegalName, string buyerTradeName, string buyerAddress, string buyerCity, string buyerPin, string buyerStateCode,
            IEnumerable<object> items, decimal roundOffAmount, decimal totalInvoiceAmount, bool includeEwb,
            string vehicleNo = null, string transporterId = null, string transporterName = null, int transitDistanceKm = 0)
        {
            // ItemList and ValDtls are used below without being created here, so the payload's own
            // construction must supply them.
            var payload = new GovInvoicePayload();

            payload.DocDtls = new DocDetails
            {
                Typ = docType,
                No = billNo,
                Dt = billDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
            };

            // A seller GSTIN of 29AABCU9603R1ZJ gives state 29; a blank or one-character GSTIN
            // gives an empty code.
            string sellerState = StateCodeOf(sellerGstin);
            // A state code given for the buyer wins over the one read from its GSTIN.
            string buyerState = !string.IsNullOrWhiteSpace(buyerStateCode) ? buyerStateCode.Trim() : StateCodeOf(buyerGstin);

            payload.SellerDtls = new SellerDetails
            {
                Gstin = sellerGstin,
                LglNm = sellerLegalName,
                TrdNm = sellerTradeName,
                Addr1 = sellerAddress,
                Loc = sellerCity,
                Pin = ParsePin(sellerPin),
                Stcd = sellerState
            };

            payload.BuyerDtls = new BuyerDetails
            {
                Gstin = buyerGstin,
                LglNm = buyerLegalName,
                TrdNm = buyerTradeName,
                Addr1 = buyerAddress,
                Loc = buyerCity,
                Pin = ParsePin(buyerPin),
                Stcd = buyerState,
                Pos = buyerState
            };

            // Equal state codes give CGST plus SGST on each line, different codes IGST only.
            bool isInterState = sellerState != buyerState;
            int itemSerial = 1;

            if (items != null)
            {
                foreach (var item in items)
                {
                    // Null entries are skipped before a serial number is taken, so SlNo runs 1, 2,
                    // 3 without gaps.
                    if (item == null) continue;

                    decimal qty = EwbB2cMapper.GetPropValue<decimal>(item, "qty", 1m);
                    decimal rate = EwbB2cMapper.GetPropValue<decimal>(item, "rate", 0m);
                    // qty × rate is passed as the fallback taxable amount, which is rounded to two
                    // decimals before any tax is worked out from it.
                    decimal taxableAmount = Math.Round(EwbB2cMapper.GetPropValue<decimal>(item, "taxable_amount", qty * rate), 2);
                    decimal gstRate = EwbB2cMapper.GetPropValue<decimal>(item, "tax_rate", 18m);

                    var line = new ItemDetails
                    {
                        SlNo = (itemSerial++).ToString(CultureInfo.InvariantCulture),
                        PrdDesc = EwbB2cMapper.GetPropValue<string>(item, "item_name", "Item"),
                        // No default HSN: a missing code must reach the validator as missing.
                        HsnCd = EwbB2cMapper.GetPropValue<string>(item, "hsn_code", string.Empty),
                        Qty = qty,
                        Unit = EwbB2cMapper.GetPropValue<string>(item, "uom", "NOS"),
                        UnitPrice = rate,
                        TotAmt = qty * rate,
                        AssAmt = taxableAmount,
                        GstRt = gstRate
                    };
                    // Discount is the part of qty × rate not taxed and is never negative: qty 2 at
                    // 21000 with taxable 40000 gives TotAmt 42000 and Discount 2000, while a
                    // taxable amount above TotAmt gives 0.
                    line.Discount = line.TotAmt - line.AssAmt > 0m ? line.TotAmt - line.AssAmt : 0m;

                    if (isInterState)
                    {
                        line.IgstAmt = Math.Round(taxableAmount * gstRate / 100m, 2);
                    }
                    else
                    {
                        // Each half is rounded on its own: taxable 42000 at 18% gives CGST and
                        // SGST of 3780.00 each. Math.Round rounds exact halves to even.
                        line.CgstAmt = Math.Round(taxableAmount * gstRate / 200m, 2);
                        line.SgstAmt = Math.Round(taxableAmount * gstRate / 200m, 2);
                    }
                    line.TotItemVal = line.AssAmt + line.CgstAmt + line.SgstAmt + line.IgstAmt + line.CesAmt;

                    payload.ItemList.Add(line);
                    // Header totals are running sums of the already rounded line amounts, so they
                    // match the lines exactly.
                    payload.ValDtls.AssVal += line.AssAmt;
                    payload.ValDtls.CgstVal += line.CgstAmt;
                    payload.ValDtls.SgstVal += line.SgstAmt;
                    payload.ValDtls.IgstVal += line.IgstAmt;
                    payload.ValDtls.CesVal += line.CesAmt;
                }
            }

            var val = payload.ValDtls;
            // Round-off is stored as given. When no positive total is supplied, it is added to the
            // summed values: one intra-state line of 42000 at 18% with round-off 0.40 gives 42000
            // + 3780 + 3780 + 0.40 = 49560.40.
            val.RndOffAmt = roundOffAmount;
            // A positive supplied total is sent as given, so the validator can compare it with the
            // items.
            val.TotInvVal = totalInvoiceAmount > 0m
                ? totalInvoiceAmount
                : val.AssVal + val.CgstVal + val.SgstVal + val.IgstVal + val.CesVal + roundOffAmount;

            if (includeEwb)
            {
                // The raw PIN strings go to EwbService, not the numbers ParsePin gave the party
                // blocks.
                EwbService.PopulateEwbDetails(payload, sellerPin, buyerPin, vehicleNo, transporterId, transporterName, transitDistanceKm);
            }

            return payload;
        }

        private static string StateCodeOf(string gstin)
        {
            // Only the first two characters of the trimmed GSTIN are taken; they are not checked
            // to be digits.
            return !string.IsNullOrWhiteSpace(gstin) && gstin.Trim().Length >= 2 ? gstin.Trim().Substring(0, 2) : string.Empty;
        }

        private static int ParsePin(string pin)
        {
            // Blank or non-numeric text, such as "560 001" with an inner space, gives 0.
            return !string.IsNullOrWhiteSpace(pin) && int.TryParse(pin.Trim(), out int parsed) ? parsed : 0;
        }
    }
}
