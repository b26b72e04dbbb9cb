/*
 * Checks the settings model in three ways. It tests how EInvoiceSettings picks the login address
 * from its environment and portal address, and how GetActiveCompanyProfile chooses between the
 * per-GSTIN profiles in Companies and the root settings. It also checks that Save followed by Load
 * brings every serialized field back. The round-trip test writes the file at GetConfigFilePath, so
 * it restores the earlier content afterward.
 */
using System.IO;
using EInvoiceEWB.Config;
using Newtonsoft.Json;
using Xunit;

namespace EInvoiceEWB.Tests
{
    /// <summary>Settings page (ucEInvoiceSettings): portal login URL, company profile and config.json.</summary>
    public class SettingsTests : ModuleFilesTest
    {
        [Theory]
        [InlineData("Sandbox", null, "https://einv-apisandbox.nic.in/einvapiclient/")]
        [InlineData("sandbox", "https://einvoice1.gst.gov.in", "https://einv-apisandbox.nic.in/einvapiclient/")]
        [InlineData("Production", null, "https://einvoice1.gst.gov.in/Home/Login")]
        [InlineData("Production", "https://ewaybillgst.gov.in/", "https://ewaybillgst.gov.in/login.aspx")]
        [InlineData("Production", "https://ewaybillgst.gov.in/Login.aspx", "https://ewaybillgst.gov.in/Login.aspx")]
        [InlineData("Production", " https://einvoice2.gst.gov.in/Home/Login?next=1 ", "https://einvoice2.gst.gov.in/Home/Login?next=1")]
        public void LoginUrlFollowsEnvironmentAndPortal(string environment, string portalUrl, string expected)
        {
            // Environment is matched ignoring case, and in Sandbox the portal address is ignored.
            // In Production, no address gives the default login page, and a root-only address
            // gains a login page path. An address that already has a path keeps it with its casing
            // and query, and surrounding spaces are trimmed.
            var settings = new EInvoiceSettings { Environment = environment };
            if (portalUrl != null)
            {
                settings.PortalUrl = portalUrl;
            }

            Assert.Equal(expected, settings.GetEffectiveLoginUrl());
        }

        [Fact]
        public void UnknownGstinFallsBackToRootProfile()
        {
            var settings = new EInvoiceSettings { SellerGstin = SellerGstin, LegalName = "Root Traders", City = "Pune", PinCode = "411001", StateCode = "27", PortalUsername = "root_user" };
            settings.Companies[BuyerGstin] = new CompanyProfile { Gstin = BuyerGstin, LegalName = "Chennai Branch", StateCode = "33" };

            // The lookup in Companies ignores the letter case of the GSTIN.
            Assert.Equal("Chennai Branch", settings.GetActiveCompanyProfile(BuyerGstin.ToLowerInvariant()).LegalName);

            // A GSTIN with no profile gets one built from the root fields, including the login
            // name and the address details.
            var fallback = settings.GetActiveCompanyProfile("24AAACC1206D1ZM");
            Assert.Equal(SellerGstin, fallback.Gstin);
            Assert.Equal("Root Traders", fallback.LegalName);
            Assert.Equal("411001", fallback.PinCode);
            Assert.Equal("27", fallback.StateCode);
            Assert.Equal("root_user", fallback.PortalUsername);
        }

        [Fact]
        public void SavedSettingsLoadBack()
        {
            string path = EInvoiceSettings.GetConfigFilePath();
            string previous = File.Exists(path) ? File.ReadAllText(path) : null;
            try
            {
                var saved = new EInvoiceSettings
                {
                    SellerGstin = SellerGstin,
                    LegalName = "Root Traders",
                    Environment = "Sandbox",
                    EwbThresholdAmount = 100000m,
                    DefaultDistanceKm = 40,
                    PosTimeoutAction = "SilentQueue"
                };
                saved.Companies[BuyerGstin] = new CompanyProfile { Gstin = BuyerGstin, LegalName = "Chennai Branch", PortalUsername = "chennai_user" };
                saved.Save();

                var loaded = EInvoiceSettings.Load();

                // Comparing the two objects as JSON checks every serialized property at once,
                // including the nested company profiles.
                Assert.Equal(JsonConvert.SerializeObject(saved), JsonConvert.SerializeObject(loaded));
                Assert.Equal("chennai_user", loaded.GetActiveCompanyProfile(BuyerGstin.ToLowerInvariant()).PortalUsername);
            }
            finally
            {
                // The earlier file is put back only when one existed before the test.
                if (previous != null)
                {
                    File.WriteAllText(path, previous);
                }
            }
        }
    }
}
