using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using EInvoiceEWB.Services;
using QRCoder;

namespace EInvoiceEWB.Rendering
{
    /// <summary>
    /// Draws the signed e-invoice QR code as a square bitmap for printing, and keeps a PNG copy per
    /// bill in the QR folder beside the Ready_To_Upload folder.
    /// </summary>
    public static class QrCodeService
    {
        public static string QrFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "InventoryPlus", "EInvoice_Output", "QR_Codes");

        /// <summary>
        /// Returns a bitmap exactly pixels wide and high, or null for blank content. With a GSTIN
        /// and bill number the PNG is also saved, named from GSTIN, bill number and bill date.
        /// </summary>
        public static Bitmap GenerateQrBitmap(string content, int pixels, string gstin = null, string billNo = null, DateTime? billDate = null)
        {
            if (string.IsNullOrWhiteSpace(content) || pixels <= 0) return null;

            try
            {
                Bitmap bitmap = new Bitmap(pixels, pixels);
                using (var generator = new QRCodeGenerator())
                using (QRCodeData data = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.M))
                using (var code = new QRCode(data))
                using (Bitmap modules = code.GetGraphic(Math.Max(1, pixels / data.ModuleMatrix.Count)))
                using (var g = Graphics.FromImage(bitmap))
                {
                    // Nearest-neighbour scaling keeps the module edges sharp for scanners.
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    g.DrawImage(modules, 0, 0, pixels, pixels);
                }

                if (!string.IsNullOrWhiteSpace(gstin) && !string.IsNullOrWhiteSpace(billNo))
                {
                    Directory.CreateDirectory(QrFolder);
                    string fileName = $"{gstin.Trim()}_{billNo.Trim()}_{billDate ?? DateTime.Today:yyyyMMdd}.png";
                    // Bill numbers such as "INV/001" hold characters a file name cannot.
                    fileName = string.Join("_", fileName.Split(Path.GetInvalidFileNameChars()));
                    bitmap.Save(Path.Combine(QrFolder, fileName), ImageFormat.Png);
                }
                return bitmap;
            }
            catch (Exception ex)
            {
                AuditLogger.LogError("QrCodeService", ex, "QR bitmap generation failed");
                return null;
            }
        }
    }
}
