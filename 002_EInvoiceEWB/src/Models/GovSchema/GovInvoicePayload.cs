/*
 * Defines the JSON shape of an invoice payload as plain Newtonsoft.Json-mapped classes, with
 * GovInvoicePayload as the root that holds one object per section and a list of items. Each
 * property's JsonProperty name pins the emitted key regardless of later C# renames. Every section
 * except EwbDtls is created up front, so a new payload serializes with all of those sections
 * present even if the caller fills none. EwbDtls starts null and is left out of the output until
 * assigned. No property is computed from another; the builder of a payload sets every value.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System;

namespace EInvoiceEWB.Models.GovSchema
{
    /// <summary>
    /// Every field except EcmGstin has a non-null default, so these keys are always written unless
    /// set to null.
    /// </summary>
    public class TranDetails
    {
        [JsonProperty("TaxSch")]    
        public string TaxSch { get; set; } = "GST";
        
        [JsonProperty("SupTyp")]    
        public string SupTyp { get; set; } = "B2B";
        
        [JsonProperty("RegRev")]   
        public string RegRev { get; set; } = "N";

        [JsonProperty("IgstOnIntra")]   
        public string IgstOnIntra { get; set; } = "N";

        /// <summary>
        /// Null by default and skipped when null, so the EcmGstin key only appears once a value is
        /// assigned.
        /// </summary>
        [JsonProperty("EcmGstin", NullValueHandling = NullValueHandling.Ignore)]
        public string EcmGstin { get; set; }
    }

    /// <summary>
    /// One invoice line; a new instance already has Qty 1.0, Unit "NOS" and all amounts at zero.
    /// </summary>
    public class ItemDetails
    {
        /// <summary>
        /// Each new item starts at "1", so several items added without setting SlNo all serialize
        /// with the same number.
        /// </summary>
        [JsonProperty("SlNo")]
        public string SlNo { get; set; } = "1";

        [JsonProperty("PrdDesc")]
        public string PrdDesc { get; set; } = string.Empty;

        [JsonProperty("IsServc")]
        public string IsServc { get; set; } = "N";

        [JsonProperty("HsnCd")]
        public string HsnCd { get; set; } = string.Empty;

        [JsonProperty("Qty")]
        public decimal Qty { get; set; } = 1.0m;

        [JsonProperty("Unit")]
        public string Unit { get; set; } = "NOS";

        [JsonProperty("UnitPrice")]   
        public decimal UnitPrice { get; set; } = 0.0m;

        /// <summary>
        /// TotAmt, AssAmt and TotItemVal are independent settable values; nothing here derives them
        /// from Qty, UnitPrice, Discount or the tax amounts, so whoever fills the item keeps them
        /// consistent.
        /// </summary>
        [JsonProperty("TotAmt")]      
        public decimal TotAmt { get; set; } = 0.0m;

        [JsonProperty("Discount")]    
        public decimal Discount { get; set; } = 0.0m;

        [JsonProperty("AssAmt")]      
        public decimal AssAmt { get; set; } = 0.0m;

        [JsonProperty("GstRt")]       
        public decimal GstRt { get; set; } = 0.0m;

        [JsonProperty("IgstAmt")]     
        public decimal IgstAmt { get; set; } = 0.0m;

        [JsonProperty("CgstAmt")]     
        public decimal CgstAmt { get; set; } = 0.0m;

        [JsonProperty("SgstAmt")]     
        public decimal SgstAmt { get; set; } = 0.0m;

        [JsonProperty("CesAmt")]      
        public decimal CesAmt { get; set; } = 0.0m;

        [JsonProperty("TotItemVal")]  
        public decimal TotItemVal { get; set; } = 0.0m;
    }

    /// <summary>
    /// Invoice-level totals that are not summed from ItemList here; they stay zero unless set.
    /// </summary>
    public class ValDetails
    {
        [JsonProperty("AssVal")]      
        public decimal AssVal { get; set; } = 0.0m;

        [JsonProperty("CgstVal")]     
        public decimal CgstVal { get; set; } = 0.0m;

        [JsonProperty("SgstVal")]     
        public decimal SgstVal { get; set; } = 0.0m;

        [JsonProperty("IgstVal")]     
        public decimal IgstVal { get; set; } = 0.0m;

        [JsonProperty("CesVal")]      
        public decimal CesVal { get; set; } = 0.0m;

        [JsonProperty("RndOffAmt")]   
        public decimal RndOffAmt { get; set; } = 0.0m;

        [JsonProperty("TotInvVal")]   
        public decimal TotInvVal { get; set; } = 0.0m;
    }

    public class EwbDetails
    {
        [JsonProperty("Distance")]
        public int Distance { get; set; } = 0;

        [JsonProperty("TransId", NullValueHandling = NullValueHandling.Ignore)]
        public string TransId { get; set; }

        [JsonProperty("TransName", NullValueHandling = NullValueHandling.Ignore)]
        public string TransName { get; set; }

        /// <summary>
        /// Null values are ignored, but TransMode and VehType have non-null defaults, so both keys
        /// are still emitted unless explicitly set to null.
        /// </summary>
        [JsonProperty("TransMode", NullValueHandling = NullValueHandling.Ignore)]
        public string TransMode { get; set; } = "1";

        [JsonProperty("TransDocNo", NullValueHandling = NullValueHandling.Ignore)]
        public string TransDocNo { get; set; }

        [JsonProperty("TransDocDt", NullValueHandling = NullValueHandling.Ignore)]
        public string TransDocDt { get; set; }

        [JsonProperty("VehNo", NullValueHandling = NullValueHandling.Ignore)]
        public string VehNo { get; set; }

        [JsonProperty("VehType", NullValueHandling = NullValueHandling.Ignore)]
        public string VehType { get; set; } = "R";
    }

    public class GovInvoicePayload
    {
        [JsonProperty("Version")]     
        public string Version { get; set; } = "1.1";

        [JsonProperty("TranDtls")]
        public TranDetails TranDtls { get; set; } = new TranDetails();

        [JsonProperty("DocDtls")]     
        public DocDetails DocDtls { get; set; } = new DocDetails();

        [JsonProperty("SellerDtls")]  
        public SellerDetails SellerDtls { get; set; } = new SellerDetails();

        [JsonProperty("BuyerDtls")]   
        public BuyerDetails BuyerDtls { get; set; } = new BuyerDetails();

        /// <summary>
        /// Starts as an empty list, so an unfilled payload serializes ItemList as an empty array
        /// rather than null.
        /// </summary>
        [JsonProperty("ItemList")]    
        public List<ItemDetails> ItemList { get; set; } = new List<ItemDetails>();

        [JsonProperty("ValDtls")]     
        public ValDetails ValDtls { get; set; } = new ValDetails();

        [JsonProperty("EwbDtls", NullValueHandling = NullValueHandling.Ignore)]
        public EwbDetails EwbDtls { get; set; }
    }
}
