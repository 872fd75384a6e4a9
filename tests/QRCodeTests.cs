/*
 * Checks the QR code that order summaries carry when PrintOSPQRCode is on, along with the page and
 * thumbnail rows. QRSite gives each test a TestSite with that setting written. QRImage finds the
 * bitmap named in a page's spec file, and Decode reads it with ZXing from the site's content
 * folder so it can be compared with the expected data string.
 */
using System.Drawing;
using System.IO;
using Kodak.RetailPlatform.BusinessObjects;
using Kodak.RetailPlatform.Imaging.Common.CTS;
using Xunit;

namespace RpSummaryPrintWorker.Tests
{
    // Order summaries with ThermalSettingsValues\PrintOSPQRCode on: OrderSummaryPortrait4 pages of
    // 4 lines at 4x6ThermalLP; categories Prints (first to last), Cards and Calendars (separate).
    public class QRCodeTests
    {
        private static TestSite QRSite()
        {
            TestSite site = new TestSite();
            site.Set("ThermalSettingsValues", "PrintOSPQRCode", "true");
            return site;
        }

        private static string QRImage(TestSite site, IRow page)
        {
            // The path comes from the item of the first layer of the first canvas, so the QR image
            // must sit there; the casts throw if that item is of another type.
            CTSFile spec = CTSFile.ReadFile((string)page["specfilename"]);
            return ((ImageFile)((Kodak.RetailPlatform.Imaging.Common.CTS.Image)spec.Canvas[0].Layer[0].Item).ImageSource.Item).Pathname;
        }

        private static string Decode(TestSite site, string bitmapName)
        {
            using (Bitmap bitmap = new Bitmap(Path.Combine(site.Base, "Content", "CTS", "OrderSummary", bitmapName)))
            {
                // ZXing's Decode returns null when it finds no code; reading Text then throws and
                // fails the test.
                return new ZXing.BarcodeReader().Decode(bitmap).Text;
            }
        }

        [Fact]
        public void FourLinesGetTheQRCodeOfTheOrderOnOnePage()
        {
            using (TestSite site = QRSite())
            {
                // order 1002 without its earlier summary print, and a fourth product
                BOFactory store = new BOFactory();
                IRowCollection products = (IRowCollection)((IRow)store.GetBO("order", 1002)).GetChild("ProductCollection");
                // Removing product 14, the earlier summary print, and adding a collage at
                // 4x6ThermalLP leaves four lines. These fit one OrderSummaryPortrait4 page, so no
                // separate QR sheet is expected.
                products.DeleteRow(products.FindRows("productid = 14")[0]);
                IRow collage = products.AddRow("PrintSpec");
                collage["fulfilledproductidentifier"] = "Collage4x6";
                collage["fulfilleddestination"] = "4x6ThermalLP";
                collage["sku"] = "200046";
                collage["numberofcopies"] = 1;
                collage["servicelevel"] = 1;
                collage["totalprice"] = 4.99m;
                collage.Update();

                Assert.True(site.Run(1002, "OrderSummary"));

                IRow[] pages = site.Products(1002, "OrderSummaryPortrait4");
                Assert.Single(pages);
                Assert.Empty(site.Products(1002, "OrderSummaryPortraitQR4"));
                Assert.Equal("qrcode1002.bmp", QRImage(site, pages[0]));
                // The expected data is a header followed by one fixed-width block per item; the
                // last block starts with the collage's sku, 200046.
                string header = "2500000001002 1002  ";
                string firstThree = "100046      0010000290" + "100146      0005000175" + "200001      0002000798";
                string expected = header + firstThree + "200046      0001000499";
                Assert.Equal(expected, Decode(site, "qrcode1002.bmp"));
                Assert.Contains("BARCODE DATA STRING: " + expected, site.Log.ToString());
                Assert.Equal("Scan this code at the register", site.Text(pages[0], "ScanCode"));
                // The four lines get only two thumbnail inputs, ProductImage1 and ProductImage2,
                // and the first must point at an image file that exists.
                IRow[] inputs = site.Rows("ProductInput", "productid = " + pages[0].Id);
                Assert.Equal(new object[] { "ProductImage1", "ProductImage2" }, System.Array.ConvertAll(inputs, i => i["Label"]));
                Assert.True(File.Exists((string)site.Rows("Image", "imageid = " + inputs[0]["imageid"])[0]["filename"]));

                // again, with at most 3 items per barcode: the code holds both barcodes
                site.Set(@"KpkReceiptLineLayoutFile\BarcodeDataFormats\QRLineItems", "MaxItemsPerBarcode", "3");
                // With at most three items per barcode, the header repeats before the fourth item,
                // so one image holds both barcodes' data back to back.
                Assert.True(site.Run(1002, "OrderSummary"));
                Assert.Equal(header + firstThree + header + "200046      0001000499", Decode(site, "qrcode1002.bmp"));
            }
        }

        [Fact]
        public void PastFourLinesAnExtraQRSheetIsAddedAndThumbnailsFollowTheCategories()
        {
            using (TestSite site = QRSite())
            {
                site.Set(@"SummaryPrintWorker\ProductNameModifiers\4x6Print", "Enabled", "false");

                Assert.True(site.Run(1001, "OrderSummary"));

                // Past four lines, the summary takes two portrait pages plus a QR sheet with its
                // own bitmap, and the page count includes the sheet: page 2 of 3.
                IRow[] pages = site.Products(1001, "OrderSummaryPortrait4");
                Assert.Equal(2, pages.Length);
                IRow[] sheet = site.Products(1001, "OrderSummaryPortraitQR4");
                Assert.Single(sheet);
                Assert.Equal("qrcode21001.bmp", QRImage(site, sheet[0]));
                Assert.StartsWith("2500000001001 1001  100046      0005000145", Decode(site, "qrcode21001.bmp"));
                Assert.Equal("Page 2 of 3", site.Text(pages[1], "PageNumber"));

                // first page: four Prints lines; the 4x6Print line shows its first and last record
                Assert.Equal(4, site.Rows("ProductInput", "productid = " + pages[0].Id).Length);
                Assert.Contains("product 1 ID = 1, product 2 ID = 2", site.Log.ToString());
                // second page: the calendar and the cards, not the collage and the wallets
                IRow[] inputs = site.Rows("ProductInput", "productid = " + pages[1].Id);
                Assert.Equal(new object[] { "ProductImage1", "ProductImage3" }, System.Array.ConvertAll(inputs, i => i["Label"]));
            }
        }
    }
}
