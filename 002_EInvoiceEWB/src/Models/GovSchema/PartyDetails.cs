/*
 * Party and document blocks of the government e-invoice JSON, each property serialised under its
 * own name. String members start empty rather than null, so an unset field is written as an empty
 * string; Pin is numeric and stays 0 when unset.
 */
using Newtonsoft.Json;

namespace EInvoiceEWB.Models.GovSchema
{
    public class DocDetails
    {
        [JsonProperty("Typ")]
        public string Typ { get; set; } = "INV";

        [JsonProperty("No")]
        public string No { get; set; } = string.Empty;

        /// <summary>
        /// Document date as dd/MM/yyyy.
        /// </summary>
        [JsonProperty("Dt")]
        public string Dt { get; set; } = string.Empty;
    }

    public class SellerDetails
    {
        [JsonProperty("Gstin")]
        public string Gstin { get; set; } = string.Empty;

        [JsonProperty("LglNm")]
        public string LglNm { get; set; } = string.Empty;

        [JsonProperty("TrdNm")]
        public string TrdNm { get; set; } = string.Empty;

        [JsonProperty("Addr1")]
        public string Addr1 { get; set; } = string.Empty;

        [JsonProperty("Loc")]
        public string Loc { get; set; } = string.Empty;

        [JsonProperty("Pin")]
        public int Pin { get; set; }

        [JsonProperty("Stcd")]
        public string Stcd { get; set; } = string.Empty;
    }

    /// <summary>
    /// Adds only the place of supply to the seller's fields, so a buyer serialises with every
    /// seller key plus Pos.
    /// </summary>
    public class BuyerDetails : SellerDetails
    {
        /// <summary>
        /// Place of supply: the buyer's state code.
        /// </summary>
        [JsonProperty("Pos")]
        public string Pos { get; set; } = string.Empty;
    }
}
