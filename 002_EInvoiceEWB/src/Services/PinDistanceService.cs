using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace EInvoiceEWB.Services
{
    /// <summary>
    /// Estimates transport distance from the centroids of two PINs' postal sorting districts
    /// (first three digits), read once from Resources\PinDistricts.csv beside the DLL.
    /// </summary>
    public static class PinDistanceService
    {
        private static readonly Lazy<Dictionary<string, double[]>> _districts =
            new Lazy<Dictionary<string, double[]>>(LoadDistricts);

        /// <summary>
        /// Great-circle distance in whole km (at least 1) between the two PINs' districts.
        /// Returns defaultKm for malformed or unknown PINs, or when both share a district.
        /// </summary>
        public static int ResolvePostalDistance(string fromPin, string toPin, int defaultKm)
        {
            string from = fromPin?.Trim();
            string to = toPin?.Trim();
            if (!IsPin(from) || !IsPin(to)) return defaultKm;

            // Same district: both centroids coincide, so the table knows nothing better than the default.
            string fromPrefix = from.Substring(0, 3), toPrefix = to.Substring(0, 3);
            if (fromPrefix == toPrefix) return defaultKm;

            var table = _districts.Value;
            if (!table.TryGetValue(fromPrefix, out double[] a) || !table.TryGetValue(toPrefix, out double[] b)) return defaultKm;

            // Haversine between the district centroids, Earth radius 6371 km.
            double dLat = ToRad(b[0] - a[0]);
            double dLng = ToRad(b[1] - a[1]);
            double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                + Math.Cos(ToRad(a[0])) * Math.Cos(ToRad(b[0])) * Math.Sin(dLng / 2) * Math.Sin(dLng / 2);
            double km = 2 * 6371.0 * Math.Asin(Math.Min(1.0, Math.Sqrt(h)));
            return Math.Max(1, (int)Math.Round(km, MidpointRounding.AwayFromZero));
        }

        private static bool IsPin(string pin) => pin != null && Regex.IsMatch(pin, @"^[0-9]{6}\z");

        private static double ToRad(double degrees) => degrees * Math.PI / 180.0;

        // Lines are "prefix,lat,lng"; lines starting with '#' are comments. A missing or unreadable
        // file leaves the table empty, so every lookup falls back to the default distance.
        private static Dictionary<string, double[]> LoadDistricts()
        {
            var table = new Dictionary<string, double[]>();
            try
            {
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppDomain.CurrentDomain.BaseDirectory;
                foreach (string line in File.ReadLines(Path.Combine(dir, "Resources", "PinDistricts.csv")))
                {
                    string[] parts = line.Split(',');
                    if (line.StartsWith("#") || parts.Length < 3) continue;
                    if (double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double lat)
                        && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double lng))
                    {
                        table[parts[0].Trim()] = new[] { lat, lng };
                    }
                }
            }
            catch (Exception)
            {
                table.Clear();
            }
            return table;
        }
    }
}
