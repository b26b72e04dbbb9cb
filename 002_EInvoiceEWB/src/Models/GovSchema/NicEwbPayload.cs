/*
 * Models the JSON request bodies for the government e-way bill API. NicEwbPayload carries one
 * bill, with document, supplier, recipient, value totals, transport and a list of NicEwbItem
 * lines. NicConsolidatedEwbPayload groups existing e-way bill numbers under one vehicle trip.
 * JsonProperty attributes fix the camel-case wire names whatever the C# names are, and the string
 * defaults supply codes when the caller sets nothing.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace EInvoiceEWB.Models.GovSchema
{
    /// <summary>Root model for NIC EWB Generate (V1.03) and EWB By IRN (V1.03) payloads.</summary>
    public class NicEwbPayload
    {
        /// <summary>
        /// This default is sent unless the caller overrides it, and the consolidated payload uses
        /// the same value.
        /// </summary>
        [JsonProperty("version")]
        public string Version { get; set; } = "1.0.0121";

        [JsonProperty("supplyType")]
        public string SupplyType { get; set; } = "O"; // O=Outward, I=Inward

        [JsonProperty("subSupplyType")]
        public string SubSupplyType { get; set; } = "1"; // 1=Supply, 3=Exhibition, etc.

        [JsonProperty("subSupplyDesc")]
        public string SubSupplyDesc { get; set; } = "";

        [JsonProperty("docType")]
        public string DocType { get; set; } = "INV"; // INV=Invoice, CHL/OTH

        [JsonProperty("docNo")]
        public string DocNo { get; set; } = "";

        /// <summary>
        /// Dates are plain strings, so the caller must format them; nothing here checks the format.
        /// </summary>
        [JsonProperty("docDate")]
        public string DocDate { get; set; } = ""; // Format: DD/MM/YYYY

        // --- FROM: Supplier (Seller) Details ---
        [JsonProperty("fromGstin")]
        public string FromGstin { get; set; } = "";

        [JsonProperty("fromTrdName")]
        public string FromTrdName { get; set; } = "";

        [JsonProperty("fromAddr1")]
        public string FromAddr1 { get; set; } = "";

        [JsonProperty("fromAddr2")]
        public string FromAddr2 { get; set; } = "";

        [JsonProperty("fromPlace")]
        public string FromPlace { get; set; } = "";

        /// <summary>
        /// Pincodes and state codes are ints. The caller must convert text values, leading zeros
        /// are not kept, and an unset field is sent as 0.
        /// </summary>
        [JsonProperty("fromPincode")]
        public int FromPincode { get; set; }

        /// <summary>
        /// Both state-code fields on each side are sent as set; neither is derived from the other
        /// here.
        /// </summary>
        [JsonProperty("actFromStateCode")]
        public int ActFromStateCode { get; set; }

        [JsonProperty("fromStateCode")]
        public int FromStateCode { get; set; }

        // --- TO: Buyer (Recipient) Details ---
        [JsonProperty("toGstin")]
        public string ToGstin { get; set; } = "URP";

        [JsonProperty("toTrdName")]
        public string ToTrdName { get; set; } = "";

        [JsonProperty("toAddr1")]
        public string ToAddr1 { get; set; } = "";

        [JsonProperty("toAddr2")]
        public string ToAddr2 { get; set; } = "";

        [JsonProperty("toPlace")]
        public string ToPlace { get; set; } = "";

        [JsonProperty("toPincode")]
        public int ToPincode { get; set; }

        [JsonProperty("actToStateCode")]
        public int ActToStateCode { get; set; }

        [JsonProperty("toStateCode")]
        public int ToStateCode { get; set; }

        // --- VALUES ---
        [JsonProperty("totalValue")]
        public decimal TotalValue { get; set; }

        [JsonProperty("cgstValue")]
        public decimal CgstValue { get; set; }

        [JsonProperty("sgstValue")]
        public decimal SgstValue { get; set; }

        [JsonProperty("igstValue")]
        public decimal IgstValue { get; set; }

        [JsonProperty("cessValue")]
        public decimal CessValue { get; set; }

        /// <summary>
        /// The invoice total is set separately; nothing here computes it from the taxable and tax
        /// values.
        /// </summary>
        [JsonProperty("totInvValue")]
        public decimal TotInvValue { get; set; }

        // --- TRANSPORT ---
        [JsonProperty("transporterId")]
        public string TransporterId { get; set; } = "";

        [JsonProperty("transporterName")]
        public string TransporterName { get; set; } = "";

        [JsonProperty("transDocNo")]
        public string TransDocNo { get; set; } = "";

        [JsonProperty("transDocDate")]
        public string TransDocDate { get; set; } = ""; // Format: DD/MM/YYYY

        [JsonProperty("transMode")]
        public string TransMode { get; set; } = "1"; // 1=Road, 2=Rail, 3=Air, 4=Ship

        [JsonProperty("vehicleNo")]
        public string VehicleNo { get; set; } = "";

        [JsonProperty("vehicleType")]
        public string VehicleType { get; set; } = "R"; // R=Regular, O=Over-dimensional

        /// <summary>
        /// Left at 0 unless the caller sets it.
        /// </summary>
        [JsonProperty("transDistance")]
        public int TransDistance { get; set; }

        /// <summary>
        /// It starts as an empty list, so a payload with no items serializes as an empty array, not
        /// null.
        /// </summary>
        [JsonProperty("itemList")]
        public List<NicEwbItem> ItemList { get; set; } = new List<NicEwbItem>();
    }

    /// <summary>Line item array mapping inside NIC E-Way Bill JSON.</summary>
    public class NicEwbItem
    {
        [JsonProperty("itemNo")]
        public int ItemNo { get; set; }

        [JsonProperty("productName")]
        public string ProductName { get; set; } = "";

        [JsonProperty("productDesc")]
        public string ProductDesc { get; set; } = "";

        /// <summary>
        /// The HSN code is an int, so any leading zero in the caller's code is lost.
        /// </summary>
        [JsonProperty("hsnCode")]
        public int HsnCode { get; set; }

        [JsonProperty("quantity")]
        public decimal Quantity { get; set; }

        /// <summary>
        /// Each line is sent with this unit unless the caller replaces it.
        /// </summary>
        [JsonProperty("qtyUnit")]
        public string QtyUnit { get; set; } = "NOS";

        [JsonProperty("taxableAmount")]
        public decimal TaxableAmount { get; set; }

        [JsonProperty("sgstRate")]
        public decimal SgstRate { get; set; }

        [JsonProperty("cgstRate")]
        public decimal CgstRate { get; set; }

        [JsonProperty("igstRate")]
        public decimal IgstRate { get; set; }

        [JsonProperty("cessRate")]
        public decimal CessRate { get; set; }
    }

    /// <summary>Consolidated EWB JSON Payload (API 5) container model.</summary>
    public class NicConsolidatedEwbPayload
    {
        [JsonProperty("version")]
        public string Version { get; set; } = "1.0.0121";

        [JsonProperty("tripSheetNo")]
        public string TripSheetNo { get; set; } = string.Empty;

        /// <summary>
        /// The state is sent as an int, like the state codes in the single-bill payload.
        /// </summary>
        [JsonProperty("fromState")]
        public int FromState { get; set; }

        [JsonProperty("userGstin")]
        public string UserGstin { get; set; } = string.Empty;

        [JsonProperty("vehicleNo")]
        public string VehicleNo { get; set; } = string.Empty;

        [JsonProperty("fromPlace")]
        public string FromPlace { get; set; } = string.Empty;

        [JsonProperty("transMode")]
        public string TransMode { get; set; } = "1"; // 1=Road

        [JsonProperty("transDocNo")]
        public string TransDocNo { get; set; } = string.Empty;

        [JsonProperty("transDocDate")]
        public string TransDocDate { get; set; } = string.Empty; // DD/MM/YYYY

        /// <summary>
        /// It starts empty, so a container with no bills added is sent with an empty array.
        /// </summary>
        [JsonProperty("ewbList")]
        public List<ConsolidatedEwbItem> EwbList { get; set; } = new List<ConsolidatedEwbItem>();
    }

    /// <summary>Represents each individual EWB number target inside a consolidated container payload.</summary>
    public class ConsolidatedEwbItem
    {
        /// <summary>
        /// A long holds bill numbers beyond the int limit of about 2.1 billion.
        /// </summary>
        [JsonProperty("ewbNo")]
        public long EwbNo { get; set; }
    }
}
