/*
 * Checks EInvoiceValidator's GSTIN and HSN rules: which inputs are refused and with what message.
 * It also checks that a well-formed GSTIN with a checksum mismatch still passes but writes a
 * warning to the day's audit log.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using EInvoiceEWB.Services;
using Xunit;

namespace EInvoiceEWB.Tests
{
    /// <summary>GSTIN and HSN rules of EInvoiceValidator that every B2B bill passes through.</summary>
    public class ValidatorRuleTests : ModuleFilesTest
    {
        [Theory]
        [InlineData(null, "Seller", "Seller GSTIN is mandatory for B2B E-Invoicing.")]
        [InlineData("27AAPFU0939F1Z", "Buyer", "Buyer GSTIN '27AAPFU0939F1Z' is not in valid 15-character format")]
        [InlineData("27AAPFU0939F1XV", "Seller", "Seller GSTIN '27AAPFU0939F1XV' is not in valid 15-character format")]
        public void EmptyOrMalformedGstinIsRefusedNamingItsRole(string gstin, string role, string message)
        {
            var result = EInvoiceValidator.ValidateGSTIN(gstin, role);

            Assert.False(result.IsValid);
            // StartsWith lets the message carry more text after the fixed part, which names the
            // role and quotes the value.
            Assert.StartsWith(message, result.ErrorMessage);
        }

        /// <summary>A checksum mismatch only logs a warning: the portal has the last word.</summary>
        [Theory]
        [InlineData("27AAPFU0939F1ZV", false)]
        [InlineData(" 27aapfu0939f1zv ", false)]
        [InlineData("33AAACT2727Q1ZW", true)]
        public void WellFormedGstinPassesEvenWithChecksumMismatch(string gstin, bool warned)
        {
            string log = Path.Combine(AuditLogger.GetLogDirectory(), $"EInvoiceAudit_{DateTime.Now:yyyy-MM-dd}.log");
            // The warning quotes the GSTIN trimmed and upper-cased, so the validator normalises
            // its input. Counting occurrences before and after the call shows whether this call
            // added one, and a missing log counts as none.
            string warning = $"GSTIN '{gstin.Trim().ToUpperInvariant()}' checksum mismatch";
            int Warnings() => File.Exists(log) ? Regex.Matches(File.ReadAllText(log), Regex.Escape(warning)).Count : 0;
            int before = Warnings();

            Assert.True(EInvoiceValidator.ValidateGSTIN(gstin, "Buyer").IsValid);
            Assert.Equal(warned, Warnings() > before);
        }

        [Theory]
        [InlineData("8471", true)]
        [InlineData("847130", true)]
        [InlineData("84713010", true)]
        [InlineData("8471.30", true)]
        [InlineData("84713", false)]
        public void HsnMustHaveFourSixOrEightDigits(string hsn, bool valid)
        {
            // 8471.30 passes as six digits while five digits fail. A valid code gives an empty
            // message, not null.
            var result = EInvoiceValidator.ValidateHsn(hsn, "Cable");

            Assert.Equal(valid, result.IsValid);
            Assert.Equal(valid ? "" : $"HSN Code '{hsn}' for 'Cable' must be exactly 4, 6, or 8 digits as per GST rules.", result.ErrorMessage);
        }
    }
}
