/*
 * Turns a retail sales invoice into a NicEwbPayload. MapB2cToNicEwb first fills the document,
 * seller and buyer blocks with trimmed values or fixed fallbacks. It then reads each dynamic line
 * item through GetPropValue and splits its tax into CGST and SGST, or into IGST, by comparing
 * seller and buyer state codes. The seller state comes from the GSTIN prefix via
 * ExtractStateCodeInt and must be settled before the item loop, because every item's split depends
 * on it. Totals and transport fields are set last, and the distance is looked up from the two pin
 * codes when the caller gives none.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EInvoiceEWB.Models.GovSchema;

namespace EInvoiceEWB.Services
{
    public static class EwbB2cMapper
    {
        /// <summary>
        /// Builds an E-WayBill payload from a retail sales invoice (B2C scheme).
        /// Evaluates standard Part-B rules where transport distance is accounted for.
        /// </summary>
        public static NicEwbPayload MapB2cToNicEwb(
            string billNo,
            DateTime billDate,
            string sellerGstin,
            string sellerTradeName,
            string sellerAddress,
            string sellerCity,
            string sellerPin,
            string buyerName,
            string buyerAddress,
            string buyerCity,
            string buyerPin,
            string buyerStateCode,
            IEnumerable<dynamic> items,
            decimal roundOffAmount,
            decimal totalInvoiceAmount,
            string vehicleNo = null,
            string transporterId = null,
            string transporterName = null,
            int transitDistanceKm = 0)
        {
            var payload = new NicEwbPayload();

            // 1. Document and Transaction settings
            payload.SupplyType = "O";
            payload.SubSupplyType = "1";
            payload.SubSupplyDesc = "B2C Retail Supply";
            payload.DocType = "INV";
            payload.DocNo = billNo;
            // The invariant culture keeps the separator a slash whatever the machine's culture is.
            payload.DocDate = billDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

            // 2. Consignor Seller (FROM)
            payload.FromGstin = !string.IsNullOrWhiteSpace(sellerGstin) ? sellerGstin.Trim().ToUpperInvariant() : "";
            payload.FromTrdName = !string.IsNullOrWhiteSpace(sellerTradeName) ? sellerTradeName.Trim() : "Seller";
            payload.FromAddr1 = !string.IsNullOrWhiteSpace(sellerAddress) ? sellerAddress.Trim() : "Store Address";
            payload.FromPlace = !string.IsNullOrWhiteSpace(sellerCity) ? sellerCity.Trim() : "City";

            // A blank or non-numeric seller pin such as "56A001" keeps this default. The value
            // also serves as the buyer pin fallback and as an input to the distance lookup.
            int origPin = 560001;
            if (!string.IsNullOrWhiteSpace(sellerPin) && int.TryParse(sellerPin.Trim(), out int parsedOrigPin))
            {
                origPin = parsedOrigPin;
            }
            payload.FromPincode = origPin;

            // The first two GSTIN characters give the state. For example, a GSTIN starting "07"
            // yields 7, while a prefix outside 1–38 yields 29.
            int sellerStateCode = ExtractStateCodeInt(payload.FromGstin, 29);
            payload.FromStateCode = sellerStateCode;
            payload.ActFromStateCode = sellerStateCode;

            // 3. Consignee Buyer (TO)
            payload.ToGstin = "URP";
            payload.ToTrdName = !string.IsNullOrWhiteSpace(buyerName) ? buyerName.Trim() : "Consumer";
            payload.ToAddr1 = !string.IsNullOrWhiteSpace(buyerAddress) ? buyerAddress.Trim() : "Consumer Address";
            // A missing buyer city takes the seller's already resolved place.
            payload.ToPlace = !string.IsNullOrWhiteSpace(buyerCity) ? buyerCity.Trim() : payload.FromPlace;

            // A missing buyer pin copies the seller pin, so the distance lookup then receives two
            // identical pins.
            int destPin = origPin;
            if (!string.IsNullOrWhiteSpace(buyerPin) && int.TryParse(buyerPin.Trim(), out int parsedDestPin))
            {
                destPin = parsedDestPin;
            }
            payload.ToPincode = destPin;

            // A missing or unparsable buyer state falls back to the seller's state, which makes
            // the sale intra-state.
            int resolvedBuyerState = sellerStateCode;
            if (!string.IsNullOrWhiteSpace(buyerStateCode) && int.TryParse(buyerStateCode.Trim(), out int parsedState))
            {
                resolvedBuyerState = parsedState;
            }
            payload.ToStateCode = resolvedBuyerState;
            payload.ActToStateCode = resolvedBuyerState;

            bool isInterState = sellerStateCode != resolvedBuyerState;

            // 4. Line Items
            decimal totalTaxable = 0m;
            decimal totalCgst = 0m;
            decimal totalSgst = 0m;
            decimal totalIgst = 0m;
            decimal totalCess = 0m;
            int itemSerial = 1;

            if (items != null)
            {
                foreach (var item in items)
                {
                    // Null items are skipped before the serial increments, so ItemNo values stay
                    // consecutive.
                    if (item == null) continue;

                    string itemName = GetPropValue<string>(item, "item_name", "Item");
                    string hsnRaw = GetPropValue<string>(item, "hsn_code", "8471");
                    decimal qty = GetPropValue<decimal>(item, "qty", 1m);
                    decimal rate = GetPropValue<decimal>(item, "rate", 0m);
                    // When taxable_amount is absent, it is computed from the qty and rate read
                    // just above. For example, qty 2 and rate 150.5 give 301.0.
                    decimal taxableAmount = GetPropValue<decimal>(item, "taxable_amount", qty * rate);
                    decimal gstRate = GetPropValue<decimal>(item, "tax_rate", 18m);
                    string uom = GetPropValue<string>(item, "uom", "NOS");

                    int hsnInt = 8471;
                    if (!string.IsNullOrWhiteSpace(hsnRaw))
                    {
                        // Non-digits are stripped, so "8471.30" becomes 847130. A code with no
                        // digits, or too many digits for an int, keeps 8471.
                        string digitsOnly = new string(hsnRaw.Where(char.IsDigit).ToArray());
                        if (int.TryParse(digitsOnly, out int parsedHsn))
                            hsnInt = parsedHsn;
                    }

                    decimal itemCgst = 0m, itemSgst = 0m, itemIgst = 0m;

                    if (isInterState)
                    {
                        // Math.Round without a mode rounds midpoints to even, so 0.125 becomes
                        // 0.12.
                        itemIgst = Math.Round(taxableAmount * (gstRate / 100m), 2);
                        totalIgst += itemIgst;
                    }
                    else
                    {
                        // Each half is rounded on its own. At 18% on 100.05, each half is 9.0045
                        // and rounds to 9.00, giving 18.00 in total, whereas the IGST branch would
                        // give 18.009 and round it to 18.01.
                        decimal halfRate = gstRate / 2m;
                        itemCgst = Math.Round(taxableAmount * (halfRate / 100m), 2);
                        itemSgst = Math.Round(taxableAmount * (halfRate / 100m), 2);
                        totalCgst += itemCgst;
                        totalSgst += itemSgst;
                    }

                    // The unrounded amount is summed here, while each item records its own rounded
                    // amount. The header total can therefore differ slightly from the sum of the
                    // item values.
                    totalTaxable += taxableAmount;

                    // Quantity shows 1 when qty is zero or negative, but the taxable fallback
                    // above used the qty as read.
                    payload.ItemList.Add(new NicEwbItem
                    {
                        ItemNo = itemSerial++,
                        ProductName = itemName,
                        ProductDesc = itemName,
                        HsnCode = hsnInt,
                        Quantity = qty > 0m ? qty : 1m,
                        QtyUnit = !string.IsNullOrWhiteSpace(uom) ? uom.ToUpperInvariant() : "NOS",
                        TaxableAmount = Math.Round(taxableAmount, 2),
                        CgstRate = isInterState ? 0m : gstRate / 2m,
                        SgstRate = isInterState ? 0m : gstRate / 2m,
                        IgstRate = isInterState ? gstRate : 0m,
                        CessRate = 0m
                    });
                }
            }

            // totalCess is never added to, so CessValue is always 0.
            payload.TotalValue = Math.Round(totalTaxable, 2);
            payload.CgstValue = Math.Round(totalCgst, 2);
            payload.SgstValue = Math.Round(totalSgst, 2);
            payload.IgstValue = Math.Round(totalIgst, 2);
            payload.CessValue = Math.Round(totalCess, 2);

            // A positive caller total wins. Otherwise the total is computed, and only there does
            // the round-off count: 1000 + 90 + 90 − 0.40 gives 1179.60.
            payload.TotInvValue = totalInvoiceAmount > 0m
                ? Math.Round(totalInvoiceAmount, 2)
                : Math.Round(totalTaxable + totalCgst + totalSgst + totalIgst + roundOffAmount, 2);

            // 5. Transport & Distance Resolution
            if (transitDistanceKm > 0)
            {
                payload.TransDistance = transitDistanceKm;
            }
            else
            {
                // A zero or negative distance triggers a lookup by the two pins, with the
                // configured default distance passed along.
                payload.TransDistance = PinDistanceService.ResolvePostalDistance(origPin.ToString(), destPin.ToString(), EInvoiceEWB.Config.EInvoiceSettings.Instance.DefaultDistanceKm);
            }

            payload.TransMode = "1"; // Road transport

            // Vehicle handling: blank strings instead of NULL
            payload.VehicleNo = !string.IsNullOrWhiteSpace(vehicleNo) ? vehicleNo.Trim().ToUpperInvariant() : "";
            // VehicleType is set only when a vehicle number exists; otherwise both fields stay
            // empty strings.
            payload.VehicleType = !string.IsNullOrWhiteSpace(payload.VehicleNo) ? "R" : "";

            // Transporter handling
            payload.TransporterId = !string.IsNullOrWhiteSpace(transporterId) ? transporterId.Trim().ToUpperInvariant() : "";
            payload.TransporterName = !string.IsNullOrWhiteSpace(transporterName) ? transporterName.Trim() : "";

            return payload;
        }

        /// <summary>
        /// Parses the GSTIN's first two characters and accepts only values from 1 to 38. A short,
        /// blank or non-numeric prefix returns defaultCode.
        /// </summary>
        private static int ExtractStateCodeInt(string gstin, int defaultCode)
        {
            if (!string.IsNullOrWhiteSpace(gstin) && gstin.Length >= 2)
            {
                if (int.TryParse(gstin.Substring(0, 2), out int state) && state > 0 && state <= 38)
                    return state;
            }
            return defaultCode;
        }

        /// <summary>
        /// Tries a dictionary lookup first, which covers ExpandoObject since it implements
        /// IDictionary&lt;string, object&gt;. If that key is missing or null, it falls through to a
        /// case-insensitive lookup of a public instance property. A failed conversion, such as
        /// "abc" to decimal, or an ambiguous property match throws inside the try and yields the
        /// fallback.
        /// </summary>
        internal static T GetPropValue<T>(object obj, string propName, T fallback)
        {
            if (obj == null) return fallback;

            try
            {
                if (obj is IDictionary<string, object> dict)
                {
                    if (dict.TryGetValue(propName, out object val) && val != null)
                    {
                        // Strings are converted in the invariant culture, so "1234.50" reads the
                        // same on a machine whose culture writes a decimal comma.
                        return (T)Convert.ChangeType(val, typeof(T), CultureInfo.InvariantCulture);
                    }
                }

                var prop = obj.GetType().GetProperty(propName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
                if (prop != null)
                {
                    object val = prop.GetValue(obj, null);
                    if (val != null)
                    {
                        return (T)Convert.ChangeType(val, typeof(T), CultureInfo.InvariantCulture);
                    }
                }
            }
            catch
            {
                // Ignore extraction exceptions
            }

            // Reached when the name is absent, its value is null, or conversion failed.
            return fallback;
        }
    }
}
