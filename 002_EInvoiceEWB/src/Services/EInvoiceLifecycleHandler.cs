/*
 * Decides what happens to a sales bill's government e-invoice when the bill is saved, edited or
 * deleted, through one shared instance. On save, a bill with a buyer GSTIN is mapped to the
 * government payload and serialized once, then validated. A valid bill is written to a local
 * upload folder and tried against the portal if a browser session is live. It may then be handed
 * to an interactive assistant and is stored in the repository as a success, a validation failure
 * or a pending record. The edit and delete pre-checks read that record back; a Generated IRN can
 * be cancelled on the portal only within 24 hours of its generation time, and both return true
 * when the caller may go ahead.
 */
using EInvoiceEWB.Automation.WebView2;
using EInvoiceEWB.Config;
using EInvoiceEWB.Data;
using EInvoiceEWB.Models;
using EInvoiceEWB.Models.GovSchema;
using EInvoiceEWB.Rendering;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace EInvoiceEWB.Services
{
    /// <summary>
    /// Holds no per-call state of its own: all data comes in through method parameters and goes out
    /// through the repository, so the single shared instance can serve every caller.
    /// </summary>
    public class EInvoiceLifecycleHandler
    {
        /// <summary>
        /// Built lazily on the first read of Instance; the lock object guards only that creation.
        /// </summary>
        private static EInvoiceLifecycleHandler _instance;
        private static readonly object _lock = new object();

        public static EInvoiceLifecycleHandler Instance
        {
            get
            {
                // The outer check skips locking once the instance exists; the inner check inside
                // the lock stops a thread that waited on the lock from replacing the instance
                // another thread just built.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                            _instance = new EInvoiceLifecycleHandler();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Returns the record that was persisted, or null when the bill has no buyer GSTIN and
        /// nothing is written at all. A blank seller GSTIN falls back to the configured one. The
        /// vehicle, transporter and distance arguments only reach the payload when E-Way Bill
        /// generation is switched on for a premium license.
        /// </summary>
        public async Task<EInvoiceResult> ProcessSalesBillSaveAsync(
            string billNo, DateTime billDate, string docType,
            string sellerGstin, string sellerLegalName, string sellerTradeName, string sellerAddress, string sellerCity, string sellerPin,
            string buyerGstin, string buyerLegalName, string buyerTradeName, string buyerAddress, string buyerCity, string buyerPin, string buyerStateCode,
            IEnumerable<object> items, decimal roundOffAmount, decimal totalInvoiceAmount,
            string vehicleNo = null, string transporterId = null, string transporterName = null, int transitDistanceKm = 0)
        {
            // Only process B2B Invoices (Buyer must have a valid GSTIN)
            if (string.IsNullOrWhiteSpace(buyerGstin))
            {
                // Null instead of a result tells the caller no e-invoice applies; no file,
                // repository record or portal call is made for such a bill.
                return null;
            }

            string cleanSellerGstin = !string.IsNullOrWhiteSpace(sellerGstin) ? sellerGstin : EInvoiceSettings.Instance.SellerGstin;
            bool isPremium = LicenseGate.IsPremiumUser();
            // Stays false for non-premium users, so their payload never carries E-Way Bill
            // details; the same flag later decides whether a failed submission prompts the user.
            bool includeEwb = false;

            if (isPremium)
            {
                // For premium users EwbService decides from the amount and the transport fields
                // whether this bill needs an E-Way Bill.
                includeEwb = EwbService.ShouldGenerateEwb(totalInvoiceAmount, vehicleNo, transporterId);
            }

            // 1. Map to Govt Schema
            var payload = InvoiceToGovMapper.MapSalesBillToGovJson(
                billNo, billDate, docType, cleanSellerGstin, sellerLegalName, sellerTradeName, sellerAddress, sellerCity, sellerPin,
                buyerGstin, buyerLegalName, buyerTradeName, buyerAddress, buyerCity, buyerPin, buyerStateCode,
                items, roundOffAmount, totalInvoiceAmount, includeEwb, vehicleNo, transporterId, transporterName, transitDistanceKm
            );

            // Serialized once, before validation, so the same JSON text is stored on failed,
            // queued and successful records and is written to the upload file.
            string payloadJson = JsonConvert.SerializeObject(payload, Formatting.None);

            // 2. TIGHTENED PRE-SUBMISSION VALIDATION
            var valResult = EInvoiceValidator.ValidatePayload(payload);
            if (!valResult.IsValid)
            {
                // Log failure to database to prompt UI indicator
                AuditLogger.LogWarn("EInvoiceLifecycleHandler", $"Validation failed for Bill #{billNo}: {valResult.ErrorMessage}");
                
                // A validation failure is saved with status Failed and returned before any upload
                // file is written or the portal is contacted.
                var failRecord = new EInvoiceResult
                {
                    Success = false,
                    Status = "Failed",
                    BillNo = billNo,
                    SellerGstin = cleanSellerGstin,
                    BuyerGstin = buyerGstin,
                    TotalInvoiceValue = totalInvoiceAmount,
                    GeneratedAt = billDate,
                    ErrorMessage = valResult.ErrorMessage,
                    PayloadJson = payloadJson
                };
                EInvoiceRepository.SaveOrUpdate(cleanSellerGstin, failRecord);
                return failRecord;
            }

            // Save local JSON file for manual upload (Ready_To_Upload folder)
            string uploadFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "InventoryPlus", "EInvoice_Output", "Ready_To_Upload");
            // CreateDirectory also builds any missing parent folders, so the whole
            // LocalApplicationData path is created on first use.
            if (!Directory.Exists(uploadFolder)) Directory.CreateDirectory(uploadFolder);
            // Splitting on every invalid file-name character and joining with underscores replaces
            // each such character, so bill number A/12 gives a name starting INV_A_12_; the
            // timestamp keeps repeated saves of one bill from overwriting each other within
            // different seconds.
            string jsonFileName = string.Join("_", $"INV_{billNo}_{DateTime.Now:yyyyMMdd_HHmmss}.json".Split(Path.GetInvalidFileNameChars()));
            string jsonFilePath = Path.Combine(uploadFolder, jsonFileName);
            File.WriteAllText(jsonFilePath, payloadJson);

            // 3. Check if session is active for background automation
            bool sessionActive = WebView2Manager.Instance.IsSessionActive;

            EInvoiceResult result = null;

            // With no live session result stays null and control falls straight through to the
            // prompt-or-queue logic below.
            if (sessionActive)
            {
                // Submit in background with shorter 4s portal wait (prevents blocking user)
                result = await WebView2Manager.Instance.SubmitPayloadAsync(payload, cleanSellerGstin, timeoutSeconds: 4);
            }

            // 4. Handle failed background call interactive pop-up or queue
            if (result == null || !result.Success)
            {
                // The prompt appears only for bills worth at least 50,000 or carrying E-Way Bill
                // details: a 49,999.99 bill without EWB is queued silently, while a 50,000.00 bill
                // asks the user.
                bool canPrompt = totalInvoiceAmount >= 50000m || includeEwb;
                if (canPrompt)
                {
                    // Prompt the user with Yes/No dialog to open assistant window now
                    System.Windows.MessageBoxResult retryChoice = System.Windows.MessageBoxResult.No;
                    // When a WPF application and dispatcher exist, the dialog is shown on the UI
                    // thread through Dispatcher.Invoke, which blocks until the user answers and
                    // returns that answer, whichever thread the code resumed on after the await.
                    if (System.Windows.Application.Current != null && System.Windows.Application.Current.Dispatcher != null)
                    {
                        retryChoice = System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            var mainWin = System.Windows.Application.Current.MainWindow;
                            string msg = $"Bill #{billNo} (Amount: {totalInvoiceAmount:C}) requires Government E-Way Bill generation.\n\n" +
                                         $"Portal response was not received within the fast timeout.\n\n" +
                                         $"Would you like to launch the Portal Assistant now to log in / upload and print the official E-Way Bill?";
                            // With a main window the dialog is owned by it, so it stays in front
                            // of the application; otherwise it opens unowned.
                            if (mainWin != null)
                            {
                                return System.Windows.MessageBox.Show(mainWin, msg, "Portal Submission Notice",
                                    System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
                            }
                            return System.Windows.MessageBox.Show(msg, "Portal Submission Notice",
                                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
                        });
                    }
                    else
                    {
                        // Without an application or dispatcher, the same message is shown directly
                        // on the current thread.
                        string msg = $"Bill #{billNo} (Amount: {totalInvoiceAmount:C}) requires Government E-Way Bill generation.\n\n" +
                                     $"Portal response was not received within the fast timeout.\n\n" +
                                     $"Would you like to launch the Portal Assistant now to log in / upload and print the official E-Way Bill?";
                        retryChoice = System.Windows.MessageBox.Show(msg, "Portal Submission Notice",
                            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
                    }

                    if (retryChoice == System.Windows.MessageBoxResult.Yes)
                    {
                        // The assistant receives the saved JSON path so the user uploads exactly
                        // the file written above; its result then goes through the same
                        // success-or-queue split as a background submission. Answering No leaves
                        // result unchanged.
                        result = WebView2Manager.Instance.OpenUploadAssistantDialog(cleanSellerGstin, jsonFilePath, billNo, null);
                    }
                }
            }

            // Header fields are set from this bill's own arguments so the stored record matches
            // the bill whichever path, background or assistant, produced the result.
            if (result != null && result.Success)
            {
                // Populate full bill header details for database persistence
                result.BillNo = billNo;
                result.SellerGstin = cleanSellerGstin;
                result.BuyerGstin = buyerGstin;
                result.TotalInvoiceValue = totalInvoiceAmount;
                result.GeneratedAt = billDate;
                result.PayloadJson = payloadJson;

                // Generate scannable bitmap
                QrCodeService.GenerateQrBitmap(
                    result.SignedQRCode,
                    EInvoiceSettings.Instance.QrDimensionPixels,
                    cleanSellerGstin,
                    billNo,
                    billDate
                );

                // Save to Database
                EInvoiceRepository.SaveOrUpdate(cleanSellerGstin, result);
                return result;
            }
            else
            {
                // Queue for background submission
                var queuedRecord = new EInvoiceResult
                {
                    Success = false,
                    Status = "Pending_EInvoice",
                    BillNo = billNo,
                    SellerGstin = cleanSellerGstin,
                    BuyerGstin = buyerGstin,
                    TotalInvoiceValue = totalInvoiceAmount,
                    GeneratedAt = billDate,
                    ErrorMessage = result?.ErrorMessage ?? "Queued: Portal session inactive/offline",
                    PayloadJson = payloadJson
                };
                EInvoiceRepository.SaveOrUpdate(cleanSellerGstin, queuedRecord);
                return queuedRecord;
            }
        }

        /// <summary>
        /// Returns true when the edit may go ahead. Only a record with status Generated and a
        /// non-blank IRN stands in the way. Within 24 hours the user may cancel that IRN on the
        /// portal, and a successful cancel marks the record Cancelled and allows the edit.
        /// Declining, a failed cancel or an age past 24 hours all return false.
        /// </summary>
        public async Task<bool> HandleBillEditPreCheckAsync(string gstin, DateTime billDate, string billNo)
        {
            var existing = EInvoiceRepository.GetByBillNo(gstin, billDate, billNo);

            if (existing == null || existing.Status != "Generated" || string.IsNullOrWhiteSpace(existing.Irn))
            {
                return true; // No active e-invoice, proceed with edit
            }

            // Age is measured from the acknowledgement date, when the IRN was generated;
            // GeneratedAt holds the bill date and stands in only when no date can be read.
            TimeSpan age = DateTime.Now - GetGenerationTime(existing);

            // The bound is inclusive: an IRN acknowledged exactly 24 hours ago can still be
            // cancelled, one acknowledged 24 hours and one minute ago is locked.
            if (age.TotalHours <= 24.0)
            {
                // Eligible for cancellation
                var msgResult = System.Windows.MessageBox.Show(
                    $"Bill #{billNo} has an active Government E-Invoice (IRN: {existing.Irn.Substring(0, 16)}...).\n\n" +
                    $"By GST regulations, an active e-invoice cannot be modified directly.\n\n" +
                    $"Would you like to CANCEL the old IRN on the portal (Reason: Data Entry Error) so you can save a revised bill?",
                    "Active E-Invoice Detected",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question);

                if (msgResult == System.Windows.MessageBoxResult.Yes)
                {
                    // Reason code 2 is sent together with the text Data Entry Error, the reason
                    // named in the prompt above.
                    bool cancelled = await WebView2Manager.Instance.CancelIrnAsync(existing.Irn, 2, "Data Entry Error", gstin);
                    if (cancelled)
                    {
                        // The record is kept but marked Cancelled, so later pre-checks, which look
                        // only for Generated, no longer treat it as active.
                        existing.Status = "Cancelled";
                        EInvoiceRepository.SaveOrUpdate(gstin, existing);
                        return true;
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("Could not cancel IRN on portal. Please check portal connection.", "Cancellation Failed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        return false;
                    }
                }
                return false;
            }
            else
            {
                // Locked after 24 hours
                System.Windows.MessageBox.Show(
                    $"Bill #{billNo} was e-invoiced more than 24 hours ago.\n\n" +
                    $"Government GST regulations strictly prohibit cancelling or editing an e-invoice after 24 hours.\n\n" +
                    $"Please create a Credit Note (Sales Return) to adjust quantities or prices.",
                    "Cannot Edit - E-Invoice Locked",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return false;
            }
        }

        /// <summary>
        /// When the IRN was generated: the acknowledgement date as the portal or the manual entry
        /// gives it, else the bill date in GeneratedAt.
        /// </summary>
        private static DateTime GetGenerationTime(EInvoiceResult record)
        {
            string[] formats = { "yyyy-MM-dd HH:mm:ss", "dd-MM-yyyy HH:mm", "dd/MM/yyyy hh:mm:ss tt", "dd/MM/yyyy HH:mm:ss" };
            // Parsing is exact and culture-invariant, so the trimmed text must match one of the
            // four layouts completely; a null, blank or differently laid out AckDate falls back to
            // GeneratedAt. No time zone is applied, and the value is compared with local time as
            // it stands.
            return DateTime.TryParseExact(record.AckDate?.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime ackTime)
                ? ackTime
                : record.GeneratedAt;
        }

        /// <summary>
        /// Returns true when deletion may go ahead. A bill without an active IRN has its local
        /// e-invoice record removed here, before the caller deletes the bill. Within 24 hours the
        /// user picks Yes to cancel on the portal first, No to delete while leaving the IRN active,
        /// or Cancel to stop; after 24 hours deletion is refused.
        /// </summary>
        public async Task<bool> HandleBillDeletePreCheckAsync(string gstin, DateTime billDate, string billNo)
        {
            var existing = EInvoiceRepository.GetByBillNo(gstin, billDate, billNo);

            if (existing == null || existing.Status != "Generated" || string.IsNullOrWhiteSpace(existing.Irn))
            {
                // Non-e-invoiced bill, clean up local state and allow
                EInvoiceRepository.DeleteRecord(gstin, billDate, billNo);
                return true;
            }

            TimeSpan age = DateTime.Now - GetGenerationTime(existing);

            if (age.TotalHours <= 24.0)
            {
                var msgResult = System.Windows.MessageBox.Show(
                    $"Bill #{billNo} has an active Government E-Invoice (IRN: {existing.Irn.Substring(0, 16)}...).\n\n" +
                    $"Do you want to CANCEL this IRN on the GST portal (Reason: Order Cancelled) before deleting the bill?",
                    "Cancel Government E-Invoice",
                    System.Windows.MessageBoxButton.YesNoCancel,
                    System.Windows.MessageBoxImage.Warning);

                if (msgResult == System.Windows.MessageBoxResult.Yes)
                {
                    // Reason code 3 is sent together with the text Order Cancelled, the reason
                    // named in the prompt.
                    bool cancelled = await WebView2Manager.Instance.CancelIrnAsync(existing.Irn, 3, "Order Cancelled", gstin);
                    if (cancelled)
                    {
                        // The cancelled record is saved rather than deleted here, so the portal
                        // cancellation stays on file.
                        existing.Status = "Cancelled";
                        EInvoiceRepository.SaveOrUpdate(gstin, existing);
                        return true;
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("Failed to cancel IRN on portal. Deletion aborted.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        return false;
                    }
                }
                else if (msgResult == System.Windows.MessageBoxResult.No)
                {
                    return true; // Proceed with deletion and leave old IRN on portal (bad practice but user choice)
                }
                // The Cancel button and closing the dialog both end here and stop the deletion.
                return false; // Cancel deletion
            }
            else
            {
                System.Windows.MessageBox.Show(
                    $"Cannot delete Bill #{billNo}: This invoice was e-invoiced > 24 hours ago and is legally locked on the GST portal.\n\n" +
                    $"Deleting this bill will cause a GSTR-1 mismatch and tax penalties. Please create a Credit Note instead.",
                    "Deletion Blocked",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
                return false;
            }
        }
    }
}
