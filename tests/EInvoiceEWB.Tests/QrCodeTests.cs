/*
 * Checks that QrCodeService.GenerateQrBitmap returns a square bitmap of the requested size with a
 * white border, and saves it as a PNG named from the seller GSTIN, bill number and date. Dispose
 * deletes that PNG before the base cleanup.
 */
using System;
using System.Drawing;
using System.IO;
using EInvoiceEWB.Rendering;
using Xunit;

namespace EInvoiceEWB.Tests
{
    /// <summary>Printed QR bitmap of a generated e-invoice.</summary>
    public class QrCodeTests : ModuleFilesTest
    {
        /// <summary>
        /// The slash in "INV/9" is expected as an underscore, and the date as yyyyMMdd.
        /// </summary>
        private readonly string _png = Path.Combine(QrCodeService.QrFolder, SellerGstin + "_INV_9_20260515.png");

        public override void Dispose()
        {
            Delete(_png);
            base.Dispose();
        }

        [Fact]
        public void BitmapHasAskedSizeAndIsSavedForTheBill()
        {
            using (Bitmap bitmap = QrCodeService.GenerateQrBitmap("eyJhbGciOiJSUzI1NiJ9.eyJkYXRhIjoiMSJ9.c2ln", 180, SellerGstin, "INV/9", new DateTime(2026, 5, 15)))
            {
                Assert.Equal(180, bitmap.Width);
                Assert.Equal(180, bitmap.Height);
                // The light quiet zone reaches every corner only when the code fills the bitmap.
                Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(0, 0).ToArgb());
                Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(179, 179).ToArgb());
                bool dark = false, light = false;
                // Scanning the diagonal finds both dark and light pixels only if modules were
                // drawn.
                for (int i = 0; i < 180; i++)
                {
                    float brightness = bitmap.GetPixel(i, i).GetBrightness();
                    dark |= brightness < 0.5f;
                    light |= brightness >= 0.5f;
                }
                Assert.True(dark && light, "The bitmap holds no QR modules.");
            }
            Assert.True(File.Exists(_png));

            // Blank text is expected to give null.
            Assert.Null(QrCodeService.GenerateQrBitmap(" ", 180, SellerGstin, "INV/10"));
        }
    }
}
