using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.ComponentModel.Composition;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;
using EInvoiceEWB.Models;
using EInvoiceEWB.Services;

namespace EInvoiceEWB.Automation.WebView2
{
    /// <summary>
    /// Intercepts WebResourceRequested and WebResourceResponseReceived events of CoreWebView2
    /// to monitor IRP E-Invoice generation API responses and extract compliance artifacts.
    /// </summary>
    public class ResponseInterceptor
    {
        /// <summary>
        /// This is raised only for a reply that parses to a successful result with a non-empty IRN,
        /// and it is raised on the WebView2 event thread.
        /// </summary>
        public event EventHandler<EInvoiceResult> OnEInvoiceCaptured;

        /// <summary>
        /// Attach the interceptor filters to capture network activity asynchronously.
        /// </summary>
        /// <param name="webView">CoreWebView2 web view control.</param>
        public void Attach(CoreWebView2 webView)
        {
            // A null control leaves the interceptor unattached, and nothing signals this to the
            // caller.
            if (webView == null) return;

            try
            {
                // Enable interception of network requests matching E-Invoice endpoints
                webView.AddWebResourceRequestedFilter("*api/invoice*", CoreWebView2WebResourceContext.All);
                // The response handler is subscribed directly, without a guard. Calling Attach
                // twice on the same control adds a second handler, so each captured invoice would
                // be raised twice.
                webView.WebResourceResponseReceived += WebView_WebResourceResponseReceived;
            }
            catch (Exception ex)
            {
                AuditLogger.LogError("ResponseInterceptor", ex, "Error attaching WebResourceRequestedFilter");
            }
        }

        /// <summary>
        /// This is async void because it is an event handler. Every exception must be caught here,
        /// or it would escape to the UI thread.
        /// </summary>
        private async void WebView_WebResourceResponseReceived(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            try
            {
                // The match on "generate" alone is broad. Any response with "generate" anywhere in
                // its URL gets parsed, and a non-invoice reply is dropped only because it has no
                // IRN.
                var uri = e.Request.Uri.ToLowerInvariant();

                // Check for standard NIC E-Invoice generation endpoint pattern
                if (uri.Contains("invoice/generate") || uri.Contains("genirn") || uri.Contains("generate"))
                {
                    if (e.Response != null && e.Response.StatusCode == 200)
                    {
                        // GetContentAsync can yield null for some responses, so the stream is
                        // checked before it is read.
                        using (var contentStream = await e.Response.GetContentAsync())
                        {
                            if (contentStream != null)
                            {
                                using (var reader = new StreamReader(contentStream, Encoding.UTF8))
                                {
                                    var jsonResponse = await reader.ReadToEndAsync();
                                    var result = ParseGovResponse(jsonResponse);
                                    if (result != null && result.Success)
                                    {
                                        OnEInvoiceCaptured?.Invoke(this, result);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AuditLogger.LogError("ResponseInterceptor", ex, "Error intercepting network stream");
            }
        }

        /// <summary>
        /// Parses standard NIC GSTN E-Invoice JSON results into EInvoiceResult.
        /// </summary>
        public static EInvoiceResult ParseGovResponse(string jsonResponse)
        {
            // Empty or whitespace input returns null. Callers treat null as "nothing recognised",
            // which is different from a failed result.
            if (string.IsNullOrWhiteSpace(jsonResponse))
                return null;

            var trimmed = jsonResponse.Trim();
            
            // 1. Attempt to parse as standard GSTN JSON format
            try
            {
                // The accepted shapes are, in order: a top-level array, where the first element is
                // used; a "Data" or "data" array, where the first element is used; a "Data" or
                // "data" object; or the root object itself. Both PascalCase and camelCase keys are
                // tried because replies use either.
                var rootToken = JToken.Parse(trimmed);
                JObject jObj = null;

                if (rootToken is JArray rootArray && rootArray.Count > 0)
                {
                    jObj = rootArray[0] as JObject;
                }
                else if (rootToken is JObject rootObj)
                {
                    var data = rootObj["Data"] as JArray;
                    if (data == null || data.Count == 0)
                        data = rootObj["data"] as JArray;
                    if (data != null && data.Count > 0)
                        jObj = data[0] as JObject;
                    else
                    {
                        var dataObj = rootObj["Data"] as JObject ?? rootObj["data"] as JObject;
                        if (dataObj != null)
                            jObj = dataObj;
                        else
                            jObj = rootObj;
                    }
                }

                if (jObj != null)
                {
                    var irn = jObj["Irn"]?.ToString() ?? jObj["irn"]?.ToString() ?? string.Empty;
                    var ackNo = jObj["AckNo"]?.ToString() ?? jObj["ackNo"]?.ToString() ?? string.Empty;
                    var ackDate = jObj["AckDt"]?.ToString() ?? jObj["ackDt"]?.ToString() ?? string.Empty;
                    var qr = jObj["SignedQRCode"]?.ToString() ?? jObj["signedQRCode"]?.ToString() ?? string.Empty;
                    var signedInv = jObj["SignedInvoice"]?.ToString() ?? jObj["signedInvoice"]?.ToString() ?? string.Empty;
                    var ewbNo = jObj["EwbNo"]?.ToString() ?? jObj["ewbNo"]?.ToString() ?? string.Empty;
                    var ewbDate = jObj["EwbDt"]?.ToString() ?? jObj["ewbDt"]?.ToString() ?? string.Empty;
                    var ewbValid = jObj["EwbValidTill"]?.ToString() ?? jObj["ewbValidTill"]?.ToString() ?? string.Empty;

                    // A non-empty IRN is the only test for success. Acknowledgement, QR and e-way
                    // bill fields may still be empty.
                    if (!string.IsNullOrWhiteSpace(irn))
                    {
                        return new EInvoiceResult
                        {
                            Success = true,
                            Status = "Generated",
                            Irn = irn,
                            AckNo = ackNo,
                            AckDate = ackDate,
                            SignedQRCode = qr,
                            SignedInvoice = signedInv,
                            EwbNo = ewbNo,
                            EwbDate = ewbDate,
                            EwbValidUntil = ewbValid,
                            GeneratedAt = DateTime.Now
                        };
                    }
                    else
                    {
                        // Without an IRN, a result is returned only when an error text is present.
                        // Otherwise the code falls through to the regex scan below.
                        var err = jObj["ErrorDetails"]?.ToString() ?? jObj["ErrorMessage"]?.ToString() ?? jObj["message"]?.ToString();
                        if (!string.IsNullOrEmpty(err))
                        {
                            return new EInvoiceResult
                            {
                                Success = false,
                                Status = "Failed",
                                ErrorMessage = err,
                                ErrorCode = jObj["ErrorCode"]?.ToString() ?? ""
                            };
                        }
                    }
                }
            }
            catch
            {
                // Fallback to HTML/plain text/regex scanning
            }

            // 2. LAST RESORT: Carefully scan specific regex patterns for 64-char hex hashes (IRN), JWT signed strings (QR), and compliance numbers
            try
            {
                // The regex scan runs when JSON parsing fails, or when the JSON had neither an IRN
                // nor an error text. It needs a standalone run of 64 hex characters that either
                // opens the text, as a pasted IRN does, or follows an "IRN" label or column header
                // within 300 characters, so another hash in a reply is not taken for an IRN.
                var irnMatch = Regex.Match(trimmed, @"(?is)(?:^|\birn\b.{0,300}?)\b([a-f0-9]{64})\b");
                if (irnMatch.Success)
                {
                    var extractedIrn = irnMatch.Groups[1].Value;
                    
                    // JWT signing token scan
                    var jwtMatch = Regex.Match(trimmed, @"\b(eyJ[a-zA-Z0-9_\-]+\.[a-zA-Z0-9_\-]+\.[a-zA-Z0-9_\-]+)\b");
                    var extractedQr = jwtMatch.Success ? jwtMatch.Groups[1].Value : "";

                    // This matches, for example, "Ack No: 1234567890" and captures 10 to 20
                    // digits.
                    var ackMatch = Regex.Match(trimmed, @"(?i)(?:ack(?:nowledgement)?(?:\s*no)?[:\s\-]+)(\d{10,20})");
                    var extractedAck = ackMatch.Success ? ackMatch.Groups[1].Value : "";

                    // The e-way bill number must be exactly 12 digits, as in "EWB No:
                    // 123456789012".
                    var ewbMatch = Regex.Match(trimmed, @"(?i)(?:ewb|eway|e-way)(?:\s*bill)?(?:\s*no)?[:\s\-]+(\d{12})");
                    var extractedEwb = ewbMatch.Success ? ewbMatch.Groups[1].Value : "";

                    // The acknowledgement date is taken only from the text, as in "Ack Date:
                    // 2026-02-10 14:30:00"; without one it stays empty.
                    var ackDateMatch = Regex.Match(trimmed, @"(?i)ack(?:nowledgement)?\s*(?:date|dt)[:\s\-]+(\d[\d/\-]+\d(?:\s+\d{1,2}:\d{2}(?::\d{2})?)?)");
                    var extractedAckDate = ackDateMatch.Success ? ackDateMatch.Groups[1].Value : "";

                    return new EInvoiceResult
                    {
                        Success = true,
                        Status = "Generated",
                        Irn = extractedIrn,
                        AckNo = extractedAck,
                        AckDate = extractedAckDate,
                        SignedQRCode = extractedQr,
                        EwbNo = extractedEwb,
                        GeneratedAt = DateTime.Now
                    };
                }
            }
            catch (Exception ex)
            {
                AuditLogger.LogError("ResponseInterceptor", ex, "Error parsing response content");
            }

            return null;
        }
    }
}
