/*
 * Checks that the HTML manual sits in a Documents folder beside the assembly holding AuditLogger,
 * and that it has a heading for each of five sections.
 */
using System.IO;
using System.Text.RegularExpressions;
using EInvoiceEWB.Services;
using Xunit;

namespace EInvoiceEWB.Tests
{
    /// <summary>The HTML user manual shipped beside the module.</summary>
    public class UserManualTests
    {
        [Fact]
        public void ManualBesideModuleHoldsTheFiveSections()
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(AuditLogger).Assembly.Location), "Documents", "UserManual.html");

            Assert.True(File.Exists(path), path + " is missing.");
            string html = File.ReadAllText(path);
            foreach (string section in new[] { "Morning Login", "POS Billing", "Bill Printing", "24-Hour Rule", "Offline Queue" })
            {
                // The title must follow an h1 to h3 opening tag with no other tag between them, in
                // any letter case.
                Assert.Matches(new Regex("<h[1-3][^>]*>[^<]*" + Regex.Escape(section), RegexOptions.IgnoreCase), html);
            }
        }
    }
}
