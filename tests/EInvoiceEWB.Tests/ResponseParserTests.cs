/*
 * Feeds ResponseInterceptor.ParseGovResponse the kinds of text the portal returns: JSON replies of
 * two shapes, error replies and HTML pages. It then checks the result that comes back. An IRN
 * gives a Generated result, an error reply gives a Failed one, and anything unrecognised gives
 * null.
 */
using EInvoiceEWB.Automation.WebView2;
using Xunit;

namespace EInvoiceEWB.Tests
{
    /// <summary>
    /// Portal response capture (browser window, manual acknowledgement entry, background submit):
    /// ResponseInterceptor.ParseGovResponse.
    /// </summary>
    public class ResponseParserTests
    {
        private const string Irn = "a5c12dca80e743321740b001fd70953e8738d109865d28ba4013750f2046f229";
        private const string Jwt = "eyJhbGciOiJSUzI1NiJ9.eyJkYXRhIjoiMSJ9.c2ln";

        [Theory]
        [InlineData("{\"Status\":1,\"Data\":[{\"AckNo\":112010456789,\"AckDt\":\"2026-02-10 14:30:00\",\"Irn\":\"" + Irn + "\",\"SignedQRCode\":\"" + Jwt + "\",\"EwbNo\":123456789012,\"EwbValidTill\":\"2026-02-11 23:59:00\"}]}")]
        [InlineData("{\"ackNo\":\"112010456789\",\"ackDt\":\"2026-02-10 14:30:00\",\"irn\":\"" + Irn + "\",\"signedQRCode\":\"" + Jwt + "\",\"ewbNo\":\"123456789012\",\"ewbValidTill\":\"2026-02-11 23:59:00\"}")]
        public void JsonReplyWithIrnIsGenerated(string reply)
        {
            // The first reply nests its fields in a Data array with capitalised names and numeric
            // numbers, while the second is flat with camel-case names and string values. Both must
            // give the same result, with numbers turned into text and dates kept as sent.
            var result = ResponseInterceptor.ParseGovResponse(reply);

            Assert.True(result.Success);
            Assert.Equal("Generated", result.Status);
            Assert.Equal(Irn, result.Irn);
            Assert.Equal("112010456789", result.AckNo);
            Assert.Equal("2026-02-10 14:30:00", result.AckDate);
            Assert.Equal(Jwt, result.SignedQRCode);
            Assert.Equal("123456789012", result.EwbNo);
            Assert.Equal("2026-02-11 23:59:00", result.EwbValidUntil);
        }

        [Theory]
        [InlineData("{\"Status\":0,\"ErrorCode\":\"2150\",\"ErrorMessage\":\"Duplicate IRN\"}", "2150")]
        [InlineData("{\"status\":0,\"message\":\"Duplicate IRN\"}", "")]
        public void ErrorReplyFailsKeepingItsMessage(string reply, string errorCode)
        {
            var result = ResponseInterceptor.ParseGovResponse(reply);

            Assert.False(result.Success);
            Assert.Equal("Failed", result.Status);
            Assert.Equal("Duplicate IRN", result.ErrorMessage);
            // The second reply has no error code, and the result holds an empty string there, not
            // null.
            Assert.Equal(errorCode, result.ErrorCode);
        }

        [Fact]
        public void PageTextYieldsIrnQrAckAndEwbNumber()
        {
            string page = "<html><body><h3>e-Invoice generated</h3><table>"
                + "<tr><td>IRN</td><td>" + Irn + "</td></tr>"
                + "<tr><td>Ack No: 112010456789</td></tr>"
                + "<tr><td>Signed QR</td><td>" + Jwt + "</td></tr>"
                + "<tr><td>E-Way Bill No: 123456789012</td></tr></table></body></html>";

            // With no JSON to read, the values come from the labelled text in the page.
            var result = ResponseInterceptor.ParseGovResponse(page);

            Assert.True(result.Success);
            Assert.Equal(Irn, result.Irn);
            Assert.Equal(Jwt, result.SignedQRCode);
            Assert.Equal("112010456789", result.AckNo);
            Assert.Equal("123456789012", result.EwbNo);
        }

        [Theory]
        [InlineData("   ")]
        [InlineData("{\"Status\":1,\"Data\":[{\"AckNo\":112010456789}]}")]
        [InlineData("<html>Session expired, please log in again</html>")]
        [InlineData("{\"Status\":1,\"Data\":{\"ReqHash\":\"" + Irn + "\"}}")]
        public void BlankOrUnrecognisedTextGivesNull(string reply)
        {
            // A success status without an IRN still gives null, and so does the IRN value placed
            // under a different key, so only an IRN under its own name makes a result.
            Assert.Null(ResponseInterceptor.ParseGovResponse(reply));
        }
    }
}
