/*
 * Decides whether a government invoice payload should carry e-way bill details and fills them in.
 * ShouldGenerateEwb needs a premium licence and the auto-generate setting, then either the amount
 * threshold or some transport detail. PopulateEwbDetails attaches road-transport details, with
 * distance taken from the caller or a PIN-based lookup.
 */
using System;
using System.Windows;
using EInvoiceEWB.Config;
using EInvoiceEWB.Models.GovSchema;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace EInvoiceEWB.Services
{
    public static class EwbService
    {
        public static bool ShouldGenerateEwb(decimal invoiceAmount, string vehicleNo, string transporterId)
        {
            if (!LicenseGate.IsPremiumUser()) return false;
            var s = EInvoiceSettings.Instance;
            if (!s.AutoGenerateEwbAbove50k) return false;

            bool isAboveThreshold = invoiceAmount >= s.EwbThresholdAmount;
            bool hasTransportInfo = !string.IsNullOrWhiteSpace(vehicleNo) || !string.IsNullOrWhiteSpace(transporterId);
            
            // Either condition is enough: an amount below the threshold still returns true if only
            // a vehicle number is given.
            return isAboveThreshold || hasTransportInfo;
        }

        public static void PopulateEwbDetails(GovInvoicePayload payload, string sellerPin, string buyerPin, string vehicleNo, string transporterId, string transporterName, int distanceKm = 0)
        {
            if (payload == null) return;

            // A positive distanceKm wins. Zero or a negative value falls back to the PIN lookup,
            // which is passed the configured default distance.
            int distance = distanceKm > 0 ? distanceKm : PinDistanceService.ResolvePostalDistance(sellerPin, buyerPin, EInvoiceSettings.Instance.DefaultDistanceKm);
            
            // Replaces any existing EwbDtls. Blank transport fields become null, and present ones
            // are trimmed, with the vehicle number and transporter ID upper-cased.
            payload.EwbDtls = new EwbDetails
            {
                Distance = distance,
                TransMode = "1",      // 1 = Road
                VehType = "R",        // Regular
                VehNo = !string.IsNullOrWhiteSpace(vehicleNo) ? vehicleNo.Trim().ToUpperInvariant() : null,
                TransId = !string.IsNullOrWhiteSpace(transporterId) ? transporterId.Trim().ToUpperInvariant() : null,
                TransName = !string.IsNullOrWhiteSpace(transporterName) ? transporterName.Trim() : null
            };
        }

    }
}
