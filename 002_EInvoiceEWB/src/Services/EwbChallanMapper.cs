/*
 * Builds an e-way bill payload for a delivery challan from loose inputs, putting fixed defaults in
 * place of most blank or unparsable fields instead of failing. MapChallanToNicEwb resolves
 * consignor and consignee details first, because the two state codes decide whether each line is
 * taxed as IGST or split into CGST and SGST. Line items arrive as dynamic objects and are read
 * through GetPropValue, which accepts dictionaries or plain objects. Amounts add up across lines
 * into the header totals. Transport distance comes from the caller or, failing that, from a
 * PIN-based lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EInvoiceEWB.Models.GovSchema;
using EInvoiceEWB.Services;

namespace EInvoiceEWB.Services
{
    /// <summary>
    /// Malformed-data tolerant converter mapping internal delivery challan/stock transfer
    /// entities directly into NicEwbPayload E-Way Schema structures.
    /// </summary>
    public static class EwbChallanMapper
    {
        /// <summary>
        /// Items may be dictionaries or objects exposing item_name, hsn_code, qty, rate, amount,
        /// tax_rate and uom_symbol or uom. A null items sequence yields a payload with no lines and
        /// zero totals.
        /// </summary>
        public static NicEwbPayload MapChallanToNicEwb(
            string challanNo,
            DateTime challanDate,
            string subSupplyType,
            string fromGstin,
            string fromTrdName,
            string fromAddress,
            string fromCity,
            string fromPin,
            string toGstin,
            string toTrdName,
            string toAddress,
            string toCity,
            string toPin,
            string toStateCode,
            IEnumerable<dynamic> items,
            string vehicleNo = null,
            string transporterId = null,
            string transporterName = null,
            int transitDistanceKm = 0)
        {
            var payload = new NicEwbPayload();

            // 1. Basic Delivery Challan settings:
            // SupplyType = "O" (Outward), SubSupplyType = "4" (Stock Transfer/Delivery Challan)
            payload.SupplyType = "O";
            // A blank sub-supply type becomes "4". Any code not listed in the switch, including
            // "4", gets the stock transfer description.
            payload.SubSupplyType = !string.IsNullOrWhiteSpace(subSupplyType) ? subSupplyType : "4";
            switch (payload.SubSupplyType)
            {
                case "3": payload.SubSupplyDesc = "Job Work"; break;
                case "5": payload.SubSupplyDesc = "Exhibition or Demo"; break;
                case "8": payload.SubSupplyDesc = "Others"; break;
                case "11": payload.SubSupplyDesc = "Line Sales"; break;
                default: payload.SubSupplyDesc = "Stock Transfer / Delivery Challan"; break;
            }
            payload.DocType = "CHL"; // Delivery Challan Document Type
            payload.DocNo = challanNo;
            // Uses the invariant culture so the output stays in day/month/year form with slashes
            // on any machine locale.
            payload.DocDate = challanDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

            // 2. Consignor / Dispatch Details (From)
            payload.FromGstin = !string.IsNullOrWhiteSpace(fromGstin) ? fromGstin.Trim().ToUpperInvariant() : "";
            payload.FromTrdName = !string.IsNullOrWhiteSpace(fromTrdName) ? fromTrdName.Trim() : "Consignor";
            payload.FromAddr1 = !string.IsNullOrWhiteSpace(fromAddress) ? fromAddress.Trim() : "Dispatch Address";
            payload.FromPlace = !string.IsNullOrWhiteSpace(fromCity) ? fromCity.Trim() : "City";
            // A blank or non-numeric PIN keeps 560001. The destination PIN below starts from this
            // value, so one bad origin PIN can affect both ends.
            int parsedFromPin = 560001;
            if (!string.IsNullOrWhiteSpace(fromPin) && int.TryParse(fromPin.Trim(), out int fp))
            {
                parsedFromPin = fp;
            }
            payload.FromPincode = parsedFromPin;

            // State Code of Consignor (first 2 digits of GSTIN)
            int fromStateCode = ExtractStateCodeInt(payload.FromGstin, 29); // Default Karnataka
            payload.FromStateCode = fromStateCode;
            payload.ActFromStateCode = fromStateCode;

            // 3. Consignee / Ship To Details (To)
            payload.ToGstin = !string.IsNullOrWhiteSpace(toGstin) ? toGstin.Trim().ToUpperInvariant() : "URP";
            payload.ToTrdName = !string.IsNullOrWhiteSpace(toTrdName) ? toTrdName.Trim() : "Consignee";
            // A missing destination address or city copies the consignor's value.
            payload.ToAddr1 = !string.IsNullOrWhiteSpace(toAddress) ? toAddress.Trim() : payload.FromAddr1;
            payload.ToPlace = !string.IsNullOrWhiteSpace(toCity) ? toCity.Trim() : payload.FromPlace;
            // Defaults to the origin PIN, so a blank toPin gives a distance lookup between
            // identical PINs.
            int parsedToPin = parsedFromPin;
            if (!string.IsNullOrWhiteSpace(toPin) && int.TryParse(toPin.Trim(), out int tp))
            {
                parsedToPin = tp;
            }
            payload.ToPincode = parsedToPin;

            // State Code of Consignee (first 2 digits of GSTIN or ToStateCode field)
            int toStateCode_Int = fromStateCode;
            // A registered consignee takes its state from the GSTIN prefix, with the origin state
            // as fallback. "URP" (input is upper-cased, so "urp" also matches) uses the
            // toStateCode argument instead. If neither yields a code, the origin state stays and
            // the move counts as intra-state.
            if (payload.ToGstin != "URP")
            {
                toStateCode_Int = ExtractStateCodeInt(payload.ToGstin, fromStateCode);
            }
            else if (!string.IsNullOrWhiteSpace(toStateCode) && int.TryParse(toStateCode.Trim(), out int ts))
            {
                toStateCode_Int = ts;
            }
            payload.ToStateCode = toStateCode_Int;
            payload.ActToStateCode = toStateCode_Int;

            // Determine if Intra-state or Inter-state for tax split calculations
            bool isInterState = (fromStateCode != toStateCode_Int);

            // These running totals add the unrounded line amounts and per-line rounded taxes; they
            // are rounded once more at the end.
            decimal taxableTotal = 0;
            decimal cgstTotal = 0;
            decimal sgstTotal = 0;
            decimal igstTotal = 0;

            // 4. Map Line Items
            int itemNo = 1;
            if (items != null)
            {
                foreach (dynamic item in items)
                {
                    if (item == null) continue;

                    string productName = GetPropValue<string>(item, "item_name", "Material Item");
                    string hsnCode = GetPropValue<string>(item, "hsn_code", "8471");
                    decimal qty = GetPropValue<decimal>(item, "qty", 1m);
                    decimal rate = GetPropValue<decimal>(item, "rate", 0m);
                    // The default is qty × rate. The next line also covers an explicit zero
                    // amount: qty 2, rate 50, amount 0 gives 100.
                    decimal lineAmount = GetPropValue<decimal>(item, "amount", qty * rate);
                    if (lineAmount == 0 && qty > 0 && rate > 0) lineAmount = qty * rate;
                    decimal taxRate = GetPropValue<decimal>(item, "tax_rate", 18m);
                    // uom_symbol wins. The uom lookup is evaluated as the fallback argument even
                    // when uom_symbol exists.
                    string uomSymbol = GetPropValue<string>(item, "uom_symbol", GetPropValue<string>(item, "uom", "NOS"));

                    // Extract HSN Code numbers only (e.g. "8471")
                    int hsnInt = 8471;
                    if (!string.IsNullOrWhiteSpace(hsnCode))
                    {
                        // Keeps digits only, so "8471.30" becomes 847130. A code with no digits,
                        // or one too long for int, fails TryParse and leaves 8471.
                        string hsnDigits = new string(hsnCode.Where(char.IsDigit).ToArray());
                        if (int.TryParse(hsnDigits, out int hsnParsed)) hsnInt = hsnParsed;
                    }

                    decimal cgstRate = 0;
                    decimal sgstRate = 0;
                    decimal igstRate = 0;
                    decimal cgstAmt = 0;
                    decimal sgstAmt = 0;
                    decimal igstAmt = 0;

                    if (isInterState)
                    {
                        igstRate = taxRate;
                        // Example: a 1000 line at 18% across states gives IGST 180.00.
                        igstAmt = Math.Round(lineAmount * (igstRate / 100m), 2);
                        igstTotal += igstAmt;
                    }
                    else
                    {
                        // The rate is halved between CGST and SGST, so 18% becomes 9% each. A 1000
                        // line gives 90.00 CGST and 90.00 SGST.
                        cgstRate = taxRate / 2m;
                        sgstRate = taxRate / 2m;
                        cgstAmt = Math.Round(lineAmount * (cgstRate / 100m), 2);
                        sgstAmt = Math.Round(lineAmount * (sgstRate / 100m), 2);
                        cgstTotal += cgstAmt;
                        sgstTotal += sgstAmt;
                    }

                    // The header total adds the unrounded amount, while the item's TaxableAmount
                    // below is rounded to two places.
                    taxableTotal += lineAmount;

                    payload.ItemList.Add(new NicEwbItem
                    {
                        ItemNo = itemNo++,
                        ProductName = productName,
                        ProductDesc = productName,
                        HsnCode = hsnInt,
                        Quantity = qty > 0 ? qty : 1m,
                        QtyUnit = !string.IsNullOrWhiteSpace(uomSymbol) ? uomSymbol.ToUpperInvariant() : "NOS",
                        TaxableAmount = Math.Round(lineAmount, 2),
                        CgstRate = isInterState ? 0m : (taxRate / 2m),
                        SgstRate = isInterState ? 0m : (taxRate / 2m),
                        IgstRate = isInterState ? taxRate : 0m,
                        CessRate = 0m
                    });
                }
            }

            // 5. Calculate Totals
            payload.TotalValue = Math.Round(taxableTotal, 2);
            payload.CgstValue = Math.Round(cgstTotal, 2);
            payload.SgstValue = Math.Round(sgstTotal, 2);
            payload.IgstValue = Math.Round(igstTotal, 2);
            payload.CessValue = 0m;
            // Example: one 1000 intra-state line at 18% gives TotInvValue 1180.00.
            payload.TotInvValue = Math.Round(taxableTotal + cgstTotal + sgstTotal + igstTotal, 2);

            // 6. Transport Parameters
            // Distance: Use transitDistanceKm if provided, otherwise resolve it from the PIN codes
            payload.TransDistance = transitDistanceKm > 0 
                ? transitDistanceKm 
                : EInvoiceEWB.Services.PinDistanceService.ResolvePostalDistance(parsedFromPin.ToString(), parsedToPin.ToString(), EInvoiceEWB.Config.EInvoiceSettings.Instance.DefaultDistanceKm);
            // Mode is fixed to road whatever vehicle or transporter data is given.
            payload.TransMode = "1"; // Road
            payload.VehicleNo = !string.IsNullOrWhiteSpace(vehicleNo) ? vehicleNo.Trim().ToUpperInvariant() : "";
            // The vehicle type is set only when a vehicle number is present, so it is blank when
            // the vehicle number is blank.
            payload.VehicleType = !string.IsNullOrWhiteSpace(payload.VehicleNo) ? "R" : "";
            payload.TransporterId = !string.IsNullOrWhiteSpace(transporterId) ? transporterId.Trim().ToUpperInvariant() : "";
            payload.TransporterName = !string.IsNullOrWhiteSpace(transporterName) ? transporterName.Trim() : "";

            return payload;
        }

        /// <summary>
        /// Only a numeric prefix from 1 to 38 is accepted. A shorter string, a non-digit prefix, 00
        /// or a value above 38 all return defaultCode.
        /// </summary>
        private static int ExtractStateCodeInt(string gstin, int defaultCode)
        {
            if (!string.IsNullOrWhiteSpace(gstin) && gstin.Length >= 2)
            {
                if (int.TryParse(gstin.Substring(0, 2), out int code) && code > 0 && code <= 38)
                {
                    return code;
                }
            }
            return defaultCode;
        }

        /// <summary>
        /// Tries a dictionary key first, then a public instance property matched without regard to
        /// case. Values pass through Convert.ChangeType with the invariant culture, so the string
        /// "12.5" becomes decimal 12.5. A failed conversion such as "abc" to decimal throws, is
        /// caught, and returns the fallback.
        /// </summary>
        private static T GetPropValue<T>(object obj, string propName, T fallback)
        {
            if (obj == null) return fallback;
            
            try
            {
                // Dictionary support (ExpandoObject / IDictionary)
                if (obj is IDictionary<string, object> dict)
                {
                    // A missing key or a null value falls through to the reflection lookup, which
                    // then searches the dictionary type's own properties.
                    if (dict.TryGetValue(propName, out object value) && value != null)
                    {
                        return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                    }
                }
                
                // Reflection fallback
                var prop = obj.GetType().GetProperty(propName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
                if (prop != null)
                {
                    // A null property value also ends in the fallback, the same as a missing
                    // property.
                    object value = prop.GetValue(obj, null);
                    if (value != null)
                    {
                        return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                    }
                }
            }
            catch
            {
                // Ignore cast/reflection errors and use the fallback value
            }

            return fallback;
        }
    }
}
