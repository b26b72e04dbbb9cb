using System;

namespace EInvoiceEWB.Models
{
    /// <summary>
    /// One bill's e-invoice / e-way bill outcome, as captured from the portal and stored in the
    /// financial-year file of EInvoiceRepository. Dates returned by the portal are kept as text.
    /// </summary>
    public class EInvoiceResult
    {
        public bool Success { get; set; }
        public string Status { get; set; }
        public string BillNo { get; set; }
        public string SellerGstin { get; set; }
        public string BuyerGstin { get; set; }
        public decimal TotalInvoiceValue { get; set; }
        public DateTime GeneratedAt { get; set; }
        public string FinancialYear { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorCode { get; set; }
        public string PayloadJson { get; set; }

        public string Irn { get; set; }
        public string AckNo { get; set; }
        public string AckDate { get; set; }
        public string SignedQRCode { get; set; }
        public string SignedInvoice { get; set; }

        public string EwbNo { get; set; }
        public string EwbDate { get; set; }
        public string EwbValidUntil { get; set; }
    }
}
