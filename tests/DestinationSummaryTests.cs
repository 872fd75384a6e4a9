/*
 * Runs the worker's Summary, DestinationSummary and DeleteLocalSummaryPrints tasks through
 * TestSite on the sample orders, then checks the summary products and text lines left in the
 * database. Each test builds its own TestSite, so settings and row changes do not carry over
 * between tests.
 */
using Kodak.RetailPlatform.BusinessObjects;
using Xunit;

namespace RpSummaryPrintWorker.Tests
{
    // Order 1001 has products at 4x6ThermalLP (DPSOrderSummary4, 6 a page, lab order ID format)
    // and 5x7ThermalLP (DPSOrderSummary5); order 1002 has a summary print queued for local printing.
    public class DestinationSummaryTests
    {
        [Fact]
        public void SummaryAddsOnePrintPerDestination()
        {
            using (TestSite site = new TestSite())
            {
                Assert.True(site.Run(1001, "Summary"));

                // Each destination that holds products gets exactly one print, DPSOrderSummary4
                // and DPSOrderSummary5, not one per page. The two LabOrderID values differ in form
                // because only 4x6ThermalLP uses the lab order ID format.
                IRow[] at4x6 = site.Products(1001, "DPSOrderSummary4");
                Assert.Single(at4x6);
                Assert.Equal("4x6ThermalLP", at4x6[0]["fulfilleddestination"]);
                Assert.Equal("4x6 Matte Prints", site.Text(at4x6[0], "ProductId1"));
                Assert.Equal("Wallet Prints", site.Text(at4x6[0], "ProductId5"));
                Assert.Equal("LAB-001001", site.Text(at4x6[0], "LabOrderID"));
                IRow[] at5x7 = site.Products(1001, "DPSOrderSummary5");
                Assert.Single(at5x7);
                Assert.Equal("5x7ThermalLP", at5x7[0]["fulfilleddestination"]);
                Assert.Equal("5x7 Greeting Cards", site.Text(at5x7[0], "ProductId4"));
                Assert.Equal("LAB1001", site.Text(at5x7[0], "LabOrderID"));
            }
        }

        [Fact]
        public void DisabledDestinationIsSkippedAndTheFilterNarrowsTheProducts()
        {
            using (TestSite site = new TestSite())
            {
                site.Set(@"SummaryPrintWorker\Enabled", "5x7ThermalLP", "false");
                // With 5x7ThermalLP switched off, no DPSOrderSummary5 may appear. The copies
                // filter cuts the 4x6 print from the five lines of the first test (up to
                // ProductId5) to three.
                site.Set("SummaryPrintWorker", "DestinationSummaryPrint-ProductFilter", "numberofcopies > 1");

                Assert.True(site.Run(1001, "DestinationSummary"));

                Assert.Empty(site.Products(1001, "DPSOrderSummary5"));
                IRow[] at4x6 = site.Products(1001, "DPSOrderSummary4");
                Assert.Equal("4x6 Matte Prints", site.Text(at4x6[0], "ProductId1"));
                Assert.NotNull(site.Text(at4x6[0], "ProductId3"));
                Assert.Null(site.Text(at4x6[0], "ProductId4"));
            }
        }

        [Fact]
        public void DeleteLocalSummaryPrintsRemovesOnlySummaryPrints()
        {
            using (TestSite site = new TestSite())
            {
                Assert.True(site.Run(1002, "DeleteLocalSummaryPrints"));
                // This filter covers the whole ProductFulfill table, so no SummaryPrintSpec row
                // may remain in any order, while the other three rows of order 1002 stay.
                Assert.Empty(site.Rows("ProductFulfill", "factoryid = 'SummaryPrintSpec'"));
                Assert.Equal(3, site.Rows("ProductFulfill", "orderid = 1002").Length);

                // A run on order 1001 must also succeed and leave its ten ProductFulfill rows.
                Assert.True(site.Run(1001, "DeleteLocalSummaryPrints"));
                Assert.Equal(10, site.Rows("ProductFulfill", "orderid = 1001").Length);
            }
        }
    }
}
