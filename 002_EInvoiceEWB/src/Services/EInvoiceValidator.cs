/*
 * Checks a government invoice payload before submission and stops at the first problem, returning
 * a result whose message names it. Seller then buyer GSTINs are checked for presence and
 * 15-character format, with a weighted mod-36 checksum whose mismatch is only logged. Each line
 * item then needs a 4, 6 or 8 digit HSN and a positive quantity. Finally the item amounts plus
 * round-off must equal the invoice total.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using EInvoiceEWB.Models.GovSchema;

namespace EInvoiceEWB.Services
{
    /// <summary>
    /// Defaults to valid with an empty message, so success results only need to set IsValid.
    /// </summary>
    public class ValidationResult
    {
        public bool IsValid { get; set; } = true;
        public string ErrorMessage { get; set; } = string.Empty;
    }

    public static class EInvoiceValidator
    {
        /// <summary>
        /// A character's position in this string is its checksum value: digits map to 0 to 9 and
        /// letters A to Z to 10 to 35.
        /// </summary>
        private const string Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        // Regular expression for 15-character GSTIN structure check
        private static readonly Regex GstinRegex = new Regex(
            @"^[0-9]{2}[A-Z]{5}[0-9]{4}[A-Z]{1}[1-9A-Z]{1}Z[0-9A-Z]{1}$",
            RegexOptions.Compiled);

        public static ValidationResult ValidateGSTIN(string gstin, string role = "Buyer")
        {
            if (string.IsNullOrWhiteSpace(gstin))
            {
                return new ValidationResult { IsValid = false, ErrorMessage = $"{role} GSTIN is mandatory for B2B E-Invoicing." };
            }

            // Normalized before checking so lowercase or padded input passes; the normalized form
            // appears in messages but is not handed back to the caller.
            gstin = gstin.Trim().ToUpperInvariant();

            // 1. Check Length and basic Regex format
            if (gstin.Length != 15 || !GstinRegex.IsMatch(gstin))
            {
                return new ValidationResult { IsValid = false, ErrorMessage = $"{role} GSTIN '{gstin}' is not in valid 15-character format (e.g. 29ABCDE1234F1Z5)." };
            }

            // 2. Mod 36 Weighted Checksum Algorithm (GST Standard)
            if (!VerifyGstinChecksum(gstin))
            {
                // Log warning but allow to proceed; the portal performs the definitive validation.
                AuditLogger.LogWarn("EInvoiceValidator", $"{role} GSTIN '{gstin}' checksum mismatch; passing to portal for definitive validation.");
            }

            return new ValidationResult { IsValid = true };
        }

        /// <summary>
        /// Weights alternate 1, 2, 1, 2 over the first 14 characters; each product is folded to
        /// quotient plus remainder by 36 and summed, and the expected value (36 - sum mod 36) mod
        /// 36 is compared with the value of the 15th character.
        /// </summary>
        private static bool VerifyGstinChecksum(string gstin)
        {
            try
            {
                int ctr = 1;
                int sum = 0;
                int checkSumChar = Chars.IndexOf(gstin[14]);

                for (int i = 0; i < 14; i++)
                {
                    int curr = Chars.IndexOf(gstin[i]);
                    int temp = ctr * curr;
                    ctr = (ctr == 2) ? 1 : 2;
                    // For Z (35) at weight 2 the product 70 folds to 1 + 34 = 35.
                    temp = (temp / 36) + (temp % 36);
                    sum += temp;
                }

                int rem = sum % 36;
                // A sum of 100 gives remainder 28 and check digit 8, so the last character must be
                // 8; a remainder of 0 gives 0, not 36.
                int checkDigit = (36 - rem) % 36;
                
                return checkDigit == checkSumChar;
            }
            catch
            {
                return true; // Fallback to server-side validation
            }
        }

        public static ValidationResult ValidateHsn(string hsnCode, string itemName = "Item")
        {
            if (string.IsNullOrWhiteSpace(hsnCode))
            {
                return new ValidationResult { IsValid = false, ErrorMessage = $"HSN Code is mandatory for '{itemName}'." };
            }

            // Remove non-digit characters (e.g. spaces or dots)
            string cleanHsn = new string(hsnCode.Where(char.IsDigit).ToArray());

            // HSN must be exactly 4, 6, or 8 digits
            if (cleanHsn.Length != 4 && cleanHsn.Length != 6 && cleanHsn.Length != 8)
            {
                // Reached for inputs such as 847 or 84713, while 8471.30 cleans to six digits and
                // passes; letters are dropped too, so only the digit count is checked.
                return new ValidationResult { IsValid = false, ErrorMessage = $"HSN Code '{hsnCode}' for '{itemName}' must be exactly 4, 6, or 8 digits as per GST rules." };
            }

            return new ValidationResult { IsValid = true };
        }

        /// <summary>
        /// Checks run seller, buyer, items, then totals, and the first failing result is returned
        /// unchanged.
        /// </summary>
        public static ValidationResult ValidatePayload(GovInvoicePayload payload)
        {
            if (payload == null)
                return new ValidationResult { IsValid = false, ErrorMessage = "Payload is null." };

            // 1. GSTIN Validation
            var sellerVal = ValidateGSTIN(payload.SellerDtls?.Gstin, "Seller");
            if (!sellerVal.IsValid) return sellerVal;

            var buyerVal = ValidateGSTIN(payload.BuyerDtls?.Gstin, "Buyer");
            if (!buyerVal.IsValid) return buyerVal;

            // 2. Line Item Checks
            if (payload.ItemList == null || payload.ItemList.Count == 0)
            {
                return new ValidationResult { IsValid = false, ErrorMessage = "Invoice must have at least one line item." };
            }

            foreach (var item in payload.ItemList)
            {
                // Each item's HSN is checked before its quantity, so an item failing both reports
                // the HSN problem.
                var hsnVal = ValidateHsn(item.HsnCd, item.PrdDesc);
                if (!hsnVal.IsValid) return hsnVal;

                if (item.Qty <= 0)
                {
                    return new ValidationResult { IsValid = false, ErrorMessage = $"Quantity for '{item.PrdDesc}' must be greater than zero." };
                }
            }

            // 3. Mathematical Cross-Check (Sum of item values vs Total Invoice Value)
            decimal sumAssessable = payload.ItemList.Sum(i => i.AssAmt);
            decimal sumCgst = payload.ItemList.Sum(i => i.CgstAmt);
            decimal sumSgst = payload.ItemList.Sum(i => i.SgstAmt);
            decimal sumIgst = payload.ItemList.Sum(i => i.IgstAmt);
            decimal sumCess = payload.ItemList.Sum(i => i.CesAmt);

            // Round-off is added to the sum, so a negative round-off lowers the expected total.
            decimal calculatedTotal = sumAssessable + sumCgst + sumSgst + sumIgst + sumCess + payload.ValDtls.RndOffAmt;

            // Compare with precision of 0.1 paise
            if (Math.Abs(calculatedTotal - payload.ValDtls.TotInvVal) > 0.001m)
            {
                // The tolerance is 0.001: items summing to 1180.00 against a stated total of
                // 1180.0009 pass, against 1180.01 they fail.
                return new ValidationResult 
                { 
                    IsValid = false, 
                    ErrorMessage = $"Mathematical Mismatch: Sum of items (₹{calculatedTotal:N2}) does not match Total Invoice Value (₹{payload.ValDtls.TotInvVal:N2})." 
                };
            }

            return new ValidationResult { IsValid = true };
        }
    }
}
