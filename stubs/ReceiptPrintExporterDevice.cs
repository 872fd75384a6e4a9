// Stand-in for the platform's receipt print exporter device
// (Kodak.RetailPlatform.ReceiptPrintExporterDevice): instead of feeding a printer it writes each
// receipt page it is handed to OutputDirectory as page_image_N.jpg, N counting from 1 for each
// receipt.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Kodak.RetailPlatform.Device;
using Kodak.RetailPlatform.Logging;

namespace Kodak.RetailPlatform.ReceiptPrintExporterDevice
{
    public class ReceiptPrintExporterDevice : IDevice
    {
        internal const string DeviceName = "RECEIPTPRINTEXPORTERDEVICE";
        private LoggingHelper mLog = new LoggingHelper("ReceiptPrintExporterDevice");
        private int mPageCount;

        public string Name
        {
            get { return DeviceName; }
        }

        public string OutputDirectory { get; set; }

        // Starts a receipt: pages are numbered from 1 again, and the pages of an earlier receipt are
        // removed from the folder so that a reader stopping at the first missing page does not take
        // them for pages of this one.
        internal void BeginReceipt()
        {
            mPageCount = 0;
            if (Directory.Exists(OutputDirectory))
            {
                foreach (string file in Directory.GetFiles(OutputDirectory, "page_image_*.jpg"))
                    File.Delete(file);
            }
        }

        internal void ExportPage(Image page)
        {
            Directory.CreateDirectory(OutputDirectory);
            mPageCount++;
            string file = Path.Combine(OutputDirectory, "page_image_" + mPageCount + ".jpg");
            page.Save(file, ImageFormat.Jpeg);
            mLog.LogDebug("ExportPage: wrote {0}", file);
        }
    }
}
