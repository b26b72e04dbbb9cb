/*
 * Builds JavaScript source strings for a WebView2 host to run on NIC e-invoice and e-way bill
 * portal pages; no method here runs anything itself, each only returns text. Caller strings pass
 * through JsonConvert.ToString, which turns them into quoted and escaped JavaScript string
 * literals, so a value containing quotes or line breaks cannot end the literal early and change
 * the script. Each script is an immediately invoked function that catches its own errors and
 * answers with a status string, a boolean, a JSON string or null, instead of throwing into the
 * host. The login, session, bulk upload and form scripts read or write the current page's DOM,
 * while the payload and cancel scripts POST to relative /einv/api/invoice paths, so they reach
 * whatever origin the loaded page is on and send that page's cookies. The scripts share no state
 * in C#; only the payload script leaves a value behind, in window.__lastEInvoiceResult.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using Newtonsoft.Json;

namespace EInvoiceEWB.Automation.WebView2
{
    /// <summary>
    /// Helper class for embedding JavaScript execution strings (as raw C# strings) to interact with the GSTN portal.
    /// Auto-fills username/password, checks session status, and injects JSON E-Invoice payloads.
    /// </summary>
    public static class PortalScriptHelper
    {
        /// <summary>
        /// Returns the standard script to auto-fill username and password on the GSTN login page.
        /// Leaves CAPTCHA entry to the user as per NIC compliance.
        /// </summary>
        public static string GetLoginAutoFillScript(string username, string password)
        {
            // JSON serialize strings to safely embed them into JavaScript
            var jsonUsername = JsonConvert.ToString(username ?? "");
            // A null username or password becomes the JavaScript literal "", which is falsy, so
            // the userVal and passVal guards below skip that field and leave what the page already
            // holds.
            var jsonPassword = JsonConvert.ToString(password ?? "");

            // In this $@ string, doubled braces emit one brace and doubled quotes emit one quote;
            // only jsonUsername and jsonPassword are substituted. A closed login modal is opened
            // by clicking the first login button found and also by calling Bootstrap's or jQuery's
            // modal show, so the result does not depend on which library the page loads.
            // 'inputs_filled_and_focused' is returned whenever a captcha input exists, even if the
            // user or password field was not found; 'modal_triggered_or_waiting' means no captcha
            // field was found on this run. The dataset.enterBound flag keeps repeated runs from
            // stacking keyup handlers; Enter submits only when the captcha text is not blank.
            return $@"
                (function() {{
                    try {{
                        // 1. If Login modal exists on page (einvoice1 homepage has button#btnLogin opening modal#myModal)
                        var loginModal = document.getElementById('myModal');
                        if (loginModal) {{
                            // If modal is not currently visible/open, trigger button#btnLogin click or bootstrap show
                            var isModalOpen = loginModal.classList.contains('show') || loginModal.style.display === 'block';
                            if (!isModalOpen) {{
                                var topLoginBtn = document.getElementById('btnLogin') || document.querySelector('button.homepageloginbtn, a[href*=""login"" i]');
                                if (topLoginBtn) {{
                                    topLoginBtn.click();
                                }}
                                // Also trigger bootstrap modal directly if available
                                try {{
                                    if (window.bootstrap && window.bootstrap.Modal) {{
                                        var bsModal = window.bootstrap.Modal.getOrCreateInstance(loginModal);
                                        if (bsModal) bsModal.show();
                                    }} else if (window.$ && typeof window.$(loginModal).modal === 'function') {{
                                        window.$(loginModal).modal('show');
                                    }}
                                }} catch (mEx) {{ }}
                            }}
                        }}

                        // 2. Target NIC Portal login fields
                        // einvoice1: #txtUserName, #txt_password, #CaptchaCode inside #LoginForm
                        // ewaybillgst: #txt_username, #txt_password, #txtCaptcha
                        // apisandbox: #txt_username, #txt_password, #txtCaptcha
                        var userInput = document.querySelector('#txtUserName, #txt_username, input[name*=""UserName"" i], input[name*=""user"" i]');
                        var passInput = document.querySelector('#txt_password, #txtPassword, input[type=""password""], input[name*=""pass"" i]');
                        var captchaInput = document.querySelector('#CaptchaCode, #txtCaptcha, #txtCaptchaCode, input[name*=""captcha"" i], input[placeholder*=""captcha"" i]');

                        var userVal = {jsonUsername};
                        var passVal = {jsonPassword};

                        if (userInput && userVal) {{
                            userInput.value = userVal;
                            userInput.setAttribute('value', userVal);
                            userInput.dispatchEvent(new Event('input', {{ bubbles: true }}));
                            userInput.dispatchEvent(new Event('change', {{ bubbles: true }}));
                        }}

                        if (passInput && passVal) {{
                            passInput.value = passVal;
                            passInput.setAttribute('value', passVal);
                            passInput.dispatchEvent(new Event('input', {{ bubbles: true }}));
                            passInput.dispatchEvent(new Event('change', {{ bubbles: true }}));
                        }}

                        if (captchaInput) {{
                            captchaInput.focus();
                            captchaInput.scrollIntoView({{ behavior: 'smooth', block: 'center' }});
                            if (!captchaInput.dataset.enterBound) {{
                                captchaInput.dataset.enterBound = 'true';
                                captchaInput.addEventListener('keyup', function(e) {{
                                    if (e.key === 'Enter' && this.value.trim().length > 0) {{
                                        var submitBtn = document.querySelector('#loginButton, #btn_Submit, #btnLogin, button[type=""submit""], input[type=""submit""]');
                                        if (submitBtn) submitBtn.click();
                                    }}
                                }});
                            }}
                            return 'inputs_filled_and_focused';
                        }}
                        return 'modal_triggered_or_waiting';
                    }} catch (err) {{
                        return 'error: ' + err.message;
                    }}
                }})();
            ";
        }

        /// <summary>
        /// Returns the script to check if the current session is active (user is logged into dashboard).
        /// </summary>
        public static string GetSessionCheckScript()
        {
            // This is a plain verbatim string, not interpolated, so braces stay single while
            // quotes are still doubled. It gives true only when the page looks like a dashboard,
            // either by 'dashboard' in the URL or by an element or link whose id or href contains
            // 'logout', and also shows no login signs: no password input and no 'login' in the
            // URL. For example, a URL containing both 'dashboard' and 'login' gives false, because
            // the login sign wins. Any exception gives false as well.
            return @"
                (function() {
                    try {
                        var isLoggedOut = document.querySelector('input[type=""password""]') !== null || 
                                          window.location.href.toLowerCase().indexOf('login') >= 0;
                        var isDashboard = window.location.href.toLowerCase().indexOf('dashboard') >= 0 || 
                                          document.querySelector('[id*=""logout"" i], a[href*=""logout"" i]') !== null;
                        return isDashboard && !isLoggedOut;
                    } catch (err) {
                        return false;
                    }
                })();
            ";
        }

        /// <summary>
        /// Returns the script to inject E-Invoice JSON payload into the GSTN portal via XHR or direct API call.
        /// </summary>
        public static string GetPayloadInjectionScript(string jsonPayload)
        {
            // The payload is encoded twice: the JSON text becomes a JavaScript string literal, and
            // JSON.parse inside the script turns it back into an object. If the text is not valid
            // JSON, JSON.parse throws, the outer catch runs, and the script yields null before any
            // request is sent.
            var jsonValue = JsonConvert.ToString(jsonPayload);
            // The function is async, so running it produces a Promise. window.__lastEInvoiceResult
            // is cleared before the request so a result left by an earlier run cannot be read
            // after this one fails. The result is set only when the status is in the 2xx range and
            // the body parses as JSON. A network error becomes null through .catch, and a non-OK
            // status or an unparsable body also yields null, so the return value alone does not
            // tell these failures apart.
            return $@"
                (async function() {{
                    try {{
                        window.__lastEInvoiceResult = null;
                        var payloadObj = JSON.parse({jsonValue});

                        // Standard GSTN E-Invoice submission endpoint injection
                        var response = await fetch('/einv/api/invoice/generate', {{
                            method: 'POST',
                            headers: {{
                                'Content-Type': 'application/json',
                                'X-Requested-With': 'XMLHttpRequest'
                            }},
                            body: JSON.stringify(payloadObj)
                        }}).catch(function(err) {{
                            return null;
                        }});

                        if (response && response.ok) {{
                            var data = await response.json();
                            window.__lastEInvoiceResult = data;
                            return JSON.stringify(data);
                        }}
                        return null;
                    }} catch (e) {{
                        return null;
                    }}
                }})();
            ";
        }

        /// <summary>
        /// Returns script to automate the bulk upload steps on govt-prepared upload portal.
        /// </summary>
        public static string GetBulkUploadAutomationScript()
        {
            // The script never picks a file. Upload is clicked only when a matching button exists
            // and the file input already holds at least one chosen file. Otherwise the page is
            // searched for an IRN: an element whose id contains lblIrn or txtIrn matches at once,
            // and a table cell matches only if its text contains 'Irn' or 'IRN'. The first match
            // in document order wins. A header cell that reads 'IRN' matches too, and its own
            // innerText is what follows 'irn_found:'. Any other page state returns
            // 'waiting_for_action'.
            return @"
                (function() {
                    try {
                        // 1. Locate the file upload input
                        var fileInput = document.querySelector('input[type=""file""], #file, #FileUpload, #fileUpload');
                        
                        // 2. Click the Upload / Submit button if file is present
                        var uploadBtn = document.querySelector('#btnUpload, #btn_Upload, input[type=""submit""][value*=""Upload"" i], button[type=""submit""]');
                        if (uploadBtn && fileInput && fileInput.files && fileInput.files.length > 0) {
                            uploadBtn.click();
                            return 'upload_clicked';
                        }

                        // 3. Inspect page for immediate Ack Table or success message: the first cell
                        // whose text holds the word, or labelled element, in page order
                        var irnCell = Array.prototype.find.call(document.querySelectorAll('td, [id*=""lblIrn"" i], [id*=""txtIrn"" i]'), function(el) { return el.tagName !== 'TD' || /Irn|IRN/.test(el.textContent); });
                        var ackCell = Array.prototype.find.call(document.querySelectorAll('td, [id*=""lblAck"" i]'), function(el) { return el.tagName !== 'TD' || /Ack/.test(el.textContent); });
                        if (irnCell) {
                            return 'irn_found:' + irnCell.innerText;
                        }

                        return 'waiting_for_action';
                    } catch (err) {
                        return 'error: ' + err.message;
                    }
                })();
            ";
        }

        /// <summary>
        /// Returns script to inject E-Invoice cancellation request directly into the GSTN portal.
        /// </summary>
        public static string GetCancelIrnScript(string irn, int cancelReasonCode, string cancelRemarks)
        {
            // A null IRN becomes the literal "", so the request still goes out with an empty Irn
            // field instead of making the C# call fail.
            var safeIrn = JsonConvert.ToString(irn ?? "");
            // Null remarks are handled the same way and sent as an empty CnlRem string.
            var safeRemarks = JsonConvert.ToString(cancelRemarks ?? "");

            // cancelReasonCode is substituted as a bare numeric literal, so CnlRsn is sent as a
            // JSON number while Irn and CnlRem are strings. For example, irn "abc", code 2 and
            // remarks "Wrong entry" post {"Irn":"abc","CnlRsn":2,"CnlRem":"Wrong entry"}. The
            // script returns the response body re-serialised as JSON text, or null on a network
            // error, a non-OK status or an unparsable body. Unlike the payload script, it stores
            // nothing on window.
            return $@"
                (async function() {{
                    try {{
                        var cancelData = {{
                            Irn: {safeIrn},
                            CnlRsn: {cancelReasonCode},
                            CnlRem: {safeRemarks}
                        }};

                        var response = await fetch('/einv/api/invoice/cancel', {{
                            method: 'POST',
                            headers: {{
                                'Content-Type': 'application/json',
                                'X-Requested-With': 'XMLHttpRequest'
                            }},
                            body: JSON.stringify(cancelData)
                        }}).catch(function() {{ return null; }});

                        if (response && response.ok) {{
                            var data = await response.json();
                            return JSON.stringify(data);
                        }}
                        return null;
                    }} catch (e) {{
                        return null;
                    }}
                }})();
            ";
        }

        /// <summary>
        /// Returns a script to autofill standard GSTN E-Invoice/E-Way form fields visually 
        /// as a read-only switch-to-web utility when automated API fails.
        /// </summary>
        public static string GetFillWebFormScript(
            string docType, 
            string docNo, 
            string docDate, 
            string fromGstin, 
            string toGstin, 
            int fromPin, 
            int toPin, 
            decimal totalValue, 
            decimal cgstValue, 
            decimal sgstValue, 
            decimal igstValue,
            string vehicleNo,
            int distanceKm)
        {
            // docNo fills the document number field and also appears in the toast text, so it is
            // escaped once and used in both places.
            var safeDocNo = JsonConvert.ToString(docNo ?? "");
            // docDate is passed through as given and is not reformatted, so the caller's string
            // must already be in the form the portal field expects.
            var safeDocDate = JsonConvert.ToString(docDate ?? "");
            // A null toGstin falls back to "URP", not to an empty string. setField therefore
            // writes a value to a matching recipient GSTIN field even when none was supplied,
            // while the other null strings become "" and setField skips them.
            var safeToGstin = JsonConvert.ToString(toGstin ?? "URP");
            // toPin and distanceKm are placed inside quotes in the script, so they are never
            // empty. A zero becomes '0' and is written, not skipped as a null string would be. The
            // green toast is fixed to the top right, shows the count of fields written and the
            // bill number, and removes itself after 4000 ms. The script then returns
            // 'autofilled_N_fields'.
            var safeVehicleNo = JsonConvert.ToString(vehicleNo ?? "");
            
            // setField skips empty values and only fills the first element that matches. count
            // therefore gives the number of fields actually written, not the number of arguments
            // passed. Numbers are written in the invariant culture, so a culture with comma
            // decimals still writes '1234.50'.
            return FormattableString.Invariant($@"
                (function() {{
                    try {{
                        function setField(selectors, val) {{
                            if (val === undefined || val === null || val === '') return false;
                            var el = document.querySelector(selectors);
                            if (el) {{
                                el.value = val;
                                el.setAttribute('value', val);
                                el.dispatchEvent(new Event('input', {{ bubbles: true }}));
                                el.dispatchEvent(new Event('change', {{ bubbles: true }}));
                                return true;
                            }}
                            return false;
                        }}

                        var count = 0;
                        if (setField('#txtDocNo, #txt_docno, input[name*=""DocNo"" i], input[id*=""DocNo"" i]', {safeDocNo})) count++;
                        if (setField('#txtDocDate, #txt_docdate, input[name*=""DocDate"" i], input[id*=""DocDate"" i]', {safeDocDate})) count++;
                        if (setField('#txtToGstin, #txt_to_gstin, input[name*=""ToGstin"" i], input[id*=""ToGstin"" i]', {safeToGstin})) count++;
                        if (setField('#txtToPincode, #txt_to_pin, input[name*=""ToPincode"" i], input[id*=""ToPin"" i]', '{toPin}')) count++;
                        if (setField('#txtTotInvVal, #txtTotalAmount, input[name*=""TotInvVal"" i], input[id*=""Total"" i]', '{totalValue:F2}')) count++;
                        if (setField('#txtCgstVal, input[name*=""Cgst"" i], input[id*=""Cgst"" i]', '{cgstValue:F2}')) count++;
                        if (setField('#txtSgstVal, input[name*=""Sgst"" i], input[id*=""Sgst"" i]', '{sgstValue:F2}')) count++;
                        if (setField('#txtIgstVal, input[name*=""Igst"" i], input[id*=""Igst"" i]', '{igstValue:F2}')) count++;
                        if (setField('#txtVehNo, #txtVehicleNo, input[name*=""VehicleNo"" i], input[id*=""Vehicle"" i]', {safeVehicleNo})) count++;
                        if (setField('#txtDistance, #txtApproxDistance, input[name*=""Distance"" i], input[id*=""Distance"" i]', '{distanceKm}')) count++;

                        // Visual feedback toast
                        var badge = document.createElement('div');
                        badge.style.position = 'fixed';
                        badge.style.top = '10px';
                        badge.style.right = '10px';
                        badge.style.backgroundColor = '#10b981';
                        badge.style.color = '#ffffff';
                        badge.style.padding = '8px 16px';
                        badge.style.borderRadius = '6px';
                        badge.style.fontSize = '14px';
                        badge.style.fontWeight = 'bold';
                        badge.style.boxShadow = '0 4px 6px rgba(0,0,0,0.3)';
                        badge.style.zIndex = '999999';
                        badge.innerText = 'Autofilled ' + count + ' fields from Bill #' + {safeDocNo};
                        document.body.appendChild(badge);
                        setTimeout(function() {{ if (badge && badge.parentNode) badge.parentNode.removeChild(badge); }}, 4000);

                        return 'autofilled_' + count + '_fields';
                    }} catch (err) {{
                        return 'error: ' + err.message;
                    }}
                }})();
            ");
        }
    }
}
