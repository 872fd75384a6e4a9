/*
 * Runs the OrderSummary task end to end through TestSite on sample orders 1001 and 1002. The tests
 * check how lines are paged, merged and filled in, how the destination is chosen, and how the
 * worker answers bad task names and calls it does not support. Most tests change one setting or
 * row, run the task and read the resulting summary products and their TextLine rows. The last test
 * calls AbbreviateOrderId directly, with Multihead settings written between calls.
 */
using System;
using Kodak.RetailPlatform.BusinessObjects;
using RpSummaryPrintHost;
using Xunit;

namespace RpSummaryPrintWorker.Tests
{
    // Order 1001 of the sample site: 9 product lines with the 4x6Print modifier on, a summary page
    // holds 6 (OrderSummary4 at 4x6ThermalLP, preference 1) or 8 (OrderSummary5 at 5x7ThermalLP).
    public class OrderSummaryTests
    {
        [Fact]
        public void InitReadsTheWorkerNameAndTheProductNameModifiers()
        {
            using (TestSite site = new TestSite())
            {
                // The 1001 fulfil rows are moved to the worker name LocalPrints to match the
                // setting. The first page should then read "4x6 Lustre Prints" rather than the
                // "4x6 Matte Prints" of a default run.
                site.Set(@"COMPONENTS\FULFILLMENT_WORKERS\EpxPrintFulfillerWorker", "WorkerName", "LocalPrints");
                site.Change("ProductFulfill", "orderid = 1001", "workername", "LocalPrints");

                Assert.True(site.Run(1001, "OrderSummary"));

                IRow[] pages = site.Products(1001, "OrderSummary4");
                Assert.Equal(2, pages.Length);
                Assert.Single(site.Rows("TextLine", "productid = " + pages[0].Id + " AND value = '4x6 Lustre Prints'"));
            }
        }

        [Fact]
        public void OrderSummaryAddsPagesWithLinesTextHolesAndBackprint()
        {
            using (TestSite site = new TestSite())
            {
                Assert.True(site.Run(1001, "OrderSummary"));

                IRow[] pages = site.Products(1001, "OrderSummary4");
                Assert.Equal(2, pages.Length);
                Assert.Equal("4x6ThermalLP", pages[0]["fulfilleddestination"]);
                Assert.Equal("4x6 Matte Prints", site.Text(pages[0], "ProductId1"));
                Assert.Equal("4", site.Text(pages[0], "Quantity1"));
                Assert.Equal("$1.40", site.Text(pages[0], "ProductPrice1"));
                Assert.Equal("5x7 Desk Calendar", site.Text(pages[0], "ProductId6"));
                Assert.Equal("Wallet Prints", site.Text(pages[1], "ProductId3"));
                Assert.Null(site.Text(pages[1], "ProductId4"));
                Assert.Equal("Page 1 of 2", site.Text(pages[0], "PageNumber"));
                Assert.Equal("Page 2 of 2", site.Text(pages[1], "PageNumber"));
                // Customer, order number, total and store name are read from the last page, whose
                // backprint line carries C1001.
                Assert.Equal("Ada Lovelace", site.Text(pages[1], "CustomerName"));
                Assert.Equal("W-1001", site.Text(pages[1], "OrderNumber"));
                Assert.Equal("$35.27", site.Text(pages[1], "OrderTotal"));
                Assert.Equal("Main Street Photo", site.Text(pages[1], "StoreName"));
                // Both sides are formatted under the en-US culture that TestSite sets, so the date
                // separators agree.
                Assert.Equal(DateTime.Now.ToString("M/d/yyyy"), site.Text(pages[0], "PrintDate"));
                Assert.Equal("C1001", site.Rows("BackPrintLine", "productid = " + pages[1].Id)[0]["Line"]);
            }
        }

        [Fact]
        public void ConsecutiveRecordsOfOneProductMergeAndZeroQuantitiesAreLeftOff()
        {
            using (TestSite site = new TestSite())
            {
                site.Set(@"SummaryPrintWorker\ProductNameModifiers\4x6Print", "Enabled", "false");

                Assert.True(site.Run(1001, "OrderSummary"));

                IRow[] pages = site.Products(1001, "OrderSummary4");
                Assert.Equal("4x6 Prints", site.Text(pages[0], "ProductId2"));
                Assert.Equal("5", site.Text(pages[0], "Quantity2"));
                Assert.Equal("Wallet Prints", site.Text(pages[1], "ProductId2"));
                Assert.Empty(site.Rows("TextLine", "value = '4x6Panorama'"));
            }
        }

        [Fact]
        public void StaleSummaryIsReplaced()
        {
            using (TestSite site = new TestSite())
            {
                Assert.True(site.Run(1002, "OrderSummary"));
                // The second run must replace the summary, not add to it: one page remains, its id
                // differs from product 14 (the summary already on order 1002), and it reads Page 1
                // of 1.
                Assert.True(site.Run(1002, "OrderSummary"));

                IRow[] pages = site.Products(1002, "OrderSummary4");
                Assert.Single(pages);
                Assert.NotEqual(14, pages[0].Id);
                Assert.Equal("Page 1 of 1", site.Text(pages[0], "PageNumber"));
            }
        }

        [Fact]
        public void PreferredDestinationWithProductsLeftToPrintIsChosen()
        {
            using (TestSite site = new TestSite())
            {
                // Raising the 4x6ThermalLP preference value from 1 to 3 moves the summary to
                // 5x7ThermalLP.
                site.Change("ProductDestinationProperty", "destination = '4x6ThermalLP' AND propertyname = 'OrderSummaryPrintPreference'", "propertyvalue", "3");
                Assert.True(site.Run(1001, "OrderSummary"));
                Assert.Equal("5x7ThermalLP", site.Products(1001, "OrderSummary5")[0]["fulfilleddestination"]);
            }
            using (TestSite site = new TestSite())
            {
                // With numberfulfilled at 9 on every 4x6ThermalLP row, nothing is left to print
                // there, so 5x7ThermalLP is chosen. At eight lines a page, nine lines give 8 + 1,
                // two OrderSummary5 pages.
                site.Change("ProductFulfill", "fulfilleddestination = '4x6ThermalLP'", "numberfulfilled", 9);
                Assert.True(site.Run(1001, "OrderSummary"));
                Assert.Empty(site.Products(1001, "OrderSummary4"));
                Assert.Equal(2, site.Products(1001, "OrderSummary5").Length);
            }
            using (TestSite site = new TestSite())
            {
                // the same preference at both: the first one listed with products left is chosen
                site.Change("ProductDestinationProperty", "propertyname = 'OrderSummaryPrintPreference'", "propertyvalue", "1");
                Assert.True(site.Run(1001, "OrderSummary"));
                Assert.Equal(2, site.Products(1001, "OrderSummary4").Length);
            }
        }

        [Fact]
        public void DisabledOrderSummaryAddsNothing()
        {
            using (TestSite site = new TestSite())
            {
                site.Set(@"SummaryPrintWorker\Enabled", "OrderSummaryPrints", "false");
                Assert.True(site.Run(1001, "OrderSummary"));
                Assert.Empty(site.Rows("Product", "orderid = 1001 AND systemordered = true"));
            }
        }

        [Fact]
        public void NullOrUnknownTaskFailsAndOtherCallsAreNotSupported()
        {
            using (TestSite site = new TestSite())
            {
                Assert.False(site.Run(1001, "Bogus"));
                Assert.Contains("does not recognize task name: \"Bogus\"", site.Log.ToString());

                // A worker built directly, with a HostCallback and an empty init string, lets
                // DoTask be called with a null task name.
                SummaryPrintWorker worker = new SummaryPrintWorker();
                worker.WorkerWrapperCallback = new HostCallback();
                worker.InitComponent("");
                bool workingAsync;
                bool success;
                int reason;
                worker.DoTask(1001, null, out workingAsync, out success, out reason);
                Assert.False(success);
                Assert.Contains("SummaryPrintWorker passed a null task name", site.Log.ToString());
                worker.NotifyTaskInfo(1001, "OrderSummary", "info");
                worker.QuitTask(1001, "OrderSummary", true);
                worker.ChangeOrderPriority(1001, 2);
                Assert.Contains("does not expect task information messages", site.Log.ToString());
                // Splitting on the message gives one more piece than there are occurrences, so
                // this requires the message exactly twice, after QuitTask and ChangeOrderPriority.
                Assert.Equal(2, site.Log.ToString().Split(new string[] { "does not implement asynchronous tasks" }, StringSplitOptions.None).Length - 1);
            }
        }

        [Fact]
        public void NeverFailTurnsFailureIntoSuccess()
        {
            using (TestSite site = new TestSite())
            {
                // NeverFail makes the unknown task report success and log the suppressed failure
                // instead.
                site.Set("SummaryPrintWorker", "NeverFail", "true");
                Assert.True(site.Run(1001, "Bogus"));
                Assert.Contains("Suppressing failure of task \"Bogus\" for order 1001", site.Log.ToString());
            }
        }

        [Fact]
        public void AbbreviateOrderIdNamesTheSlotOfOtherSystems()
        {
            using (TestSite site = new TestSite())
            {
                // With default settings, 123 is padded to four digits and followed by two spaces.
                Assert.Equal(" 0123  ", SummaryPrintWorker.AbbreviateOrderId(123));
                // With 10000 ids per slot and this host in slot 3, 98765 falls in slot 9 (98765 /
                // 10000) and shows as " 9-8765". 35678 lies in the host's own slot 3 and shows
                // only its last four digits.
                site.Set("Multihead", "BoIdsPerSlot", "10000");
                site.Set("Multihead", "HostSlot", "3");
                Assert.Equal(" 9-8765", SummaryPrintWorker.AbbreviateOrderId(98765));
                Assert.Equal(" 5678  ", SummaryPrintWorker.AbbreviateOrderId(35678));
            }
        }
    }
}
