/*
 * Both tests run order 1001 through a TestSite that is disposed at the end of each test. The first
 * checks that each page image becomes one ThermalReceipt product linked back to that image; the
 * second checks that turning the feature off adds none.
 */
using System.IO;
using Kodak.RetailPlatform.BusinessObjects;
using Xunit;

namespace RpSummaryPrintWorker.Tests
{
    // The sample site prints thermal receipts (product ThermalReceipt, service level 1) at 4x6ThermalLP.
    public class ThermalReceiptTests
    {
        [Fact]
        public void ThermalReceiptAddsEachPageAsAReceiptProduct()
        {
            using (TestSite site = new TestSite())
            {
                Assert.True(site.Run(1001, "ThermalReceipt"));

                string page = Path.Combine(site.Base, "CustomerAssets", "Order_1001", "page_image_1.jpg");
                Assert.True(File.Exists(page));
                IRow[] receipts = site.Products(1001, "ThermalReceipt");
                // The receipt count must equal the number of page_image_*.jpg files beside page 1,
                // so one product per page.
                Assert.Equal(Directory.GetFiles(Path.GetDirectoryName(page), "page_image_*.jpg").Length, receipts.Length);
                Assert.Equal("4x6ThermalLP", receipts[0]["fulfilleddestination"]);
                Assert.Equal(1, receipts[0]["servicelevel"]);
                Assert.Equal("ReceiptSpec", receipts[0]["factoryid"]);
                // Follows the first receipt through its ProductInput row to its Image row to
                // confirm it points at page 1.
                IRow input = site.Rows("ProductInput", "productid = " + receipts[0].Id)[0];
                Assert.EndsWith("page_image_1.jpg", (string)site.Rows("Image", "imageid = " + input["imageid"])[0]["filename"]);
            }
        }

        [Fact]
        public void DisabledThermalReceiptAddsNothing()
        {
            using (TestSite site = new TestSite())
            {
                // The flag is set before Run, so Run is expected to return false.
                site.Set(@"SummaryPrintWorker\Enabled", "ThermalReceipts", "false");
                Assert.False(site.Run(1001, "ThermalReceipt"));
                Assert.Empty(site.Products(1001, "ThermalReceipt"));
            }
        }
    }
}
