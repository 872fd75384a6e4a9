// Stand-in for the platform's receipt printer library (Kodak.RetailPlatform.ReceiptPrinting): the
// base class of receipt block builders, receipt line nodes, a formatter that cuts strings to a
// maximum length, and the receipt printer. The printer lays the shopping cart's lines out on
// pages after a layout file, draws each page as text on a bitmap and hands the pages to the
// receipt print exporter device. A layout file looks like
//   <ReceiptLayout>
//     <Page Width="576" Height="800" Margin="20" LinesPerPage="20" />   (sizes in pixels)
//     <Font Name="DejaVu Sans Mono" Size="22" />                          (size in pixels)
//     <Header><Line>Order {orderid}</Line></Header>    ({orderid} is replaced by the order ID)
//     <Total>Total</Total>                             (label of the total line)
//   </ReceiptLayout>
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml;
using Kodak.RetailPlatform.Config;
using Kodak.RetailPlatform.Device;
using Kodak.RetailPlatform.Logging;
using Kodak.RetailPlatform.Media;
using Kodak.RetailPlatform.ShoppingCart;

namespace Kodak.RetailPlatform.ReceiptPrinting
{
    public abstract class ReceiptBlockBuilderBase
    {
        // attributes of the barcode lines that a builder makes, by name
        protected Dictionary<string, string> _barcodeAttributes = new Dictionary<string, string>();

        protected abstract IReceiptLineNode[] ProcessLine(string lineName, int currentPage, int numberOfPages, int currentCopy);

        protected abstract void GetCustomLineAttributes(string lineConfigLocation);
    }

    public interface IReceiptLineNode
    {
    }

    public class TextLineNode : IReceiptLineNode
    {
    }

    public class QRLineNode : IReceiptLineNode
    {
        public QRLineNode(Dictionary<string, string> attributes, string data)
        {
            Attributes = attributes;
            Data = data;
        }

        public Dictionary<string, string> Attributes { get; private set; }

        public string Data { get; private set; }
    }

    // Format "sN" cuts the argument's text to at most N characters; any other format is applied
    // as usual.
    public class MaxLengthFormatter : IFormatProvider, ICustomFormatter
    {
        public object GetFormat(Type formatType)
        {
            return (formatType == typeof(ICustomFormatter)) ? this : null;
        }

        public string Format(string format, object arg, IFormatProvider formatProvider)
        {
            int maxLength;
            if (format != null && format.StartsWith("s", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(format.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out maxLength))
            {
                string text = Convert.ToString(arg, CultureInfo.CurrentCulture) ?? "";
                return (text.Length > maxLength) ? text.Substring(0, maxLength) : text;
            }
            IFormattable formattable = arg as IFormattable;
            if (formattable != null)
                return formattable.ToString(format, CultureInfo.CurrentCulture);
            return (arg == null) ? "" : arg.ToString();
        }
    }

    public enum ProgressEventType
    {
        RECEIPT_DONE,
        RECEIPT_FEED_ERROR,
        RECEIPT_PRINT_ERROR
    }

    public class ReceiptProgressEventArgs : EventArgs
    {
        public ReceiptProgressEventArgs(ProgressEventType eventType)
        {
            EventType = eventType;
        }

        public ProgressEventType EventType { get; private set; }
    }

    public delegate void ReceiptProgressEventHandler(object sender, ReceiptProgressEventArgs e);

    public interface IReceiptPrinter
    {
        string Language { get; set; }
        IDevice ReceiptPrinterDevice { get; set; }
        string ReceiptLayoutDataStore { get; set; }
        int Copies { get; set; }
        bool CreateReceipt(Hashtable args);
        void PrintReceipt();
        event ReceiptProgressEventHandler OnReceiptProgress;
    }

    public class ReceiptPrinter : IReceiptPrinter
    {
        private LoggingHelper mLog = new LoggingHelper("ReceiptPrinter");
        private ReceiptLayout mLayout;
        private List<ReceiptLine> mLines;

        public string Language { get; set; }

        // the device that the pages go to: a receipt print exporter device
        public IDevice ReceiptPrinterDevice { get; set; }

        // path of the layout file, may contain {system-base}
        public string ReceiptLayoutDataStore { get; set; }

        public int Copies { get; set; } = 1;

        // raised on the printing thread when PrintReceipt has finished or failed
        public event ReceiptProgressEventHandler OnReceiptProgress;

        // args: "database-orderid" (int), "shopping-cart" (ShoppingCart), "secondary-receipt" (bool)
        public bool CreateReceipt(Hashtable args)
        {
            mLayout = null;
            mLines = null;
            Kodak.RetailPlatform.ShoppingCart.ShoppingCart cart = args["shopping-cart"] as Kodak.RetailPlatform.ShoppingCart.ShoppingCart;
            if (cart == null)
            {
                mLog.LogErr("CreateReceipt: no shopping cart");
                return false;
            }
            string layoutFile = PathAccessor.Qualify(ReceiptLayoutDataStore ?? "");
            if (!File.Exists(layoutFile))
            {
                mLog.LogErr("CreateReceipt: no layout file at '{0}'", layoutFile);
                return false;
            }
            ReceiptLayout layout;
            try
            {
                layout = ReceiptLayout.Load(layoutFile);
            }
            catch (Exception x)
            {
                mLog.LogErr("CreateReceipt: can't read layout file {0}: {1}", layoutFile, x.Message);
                return false;
            }

            object orderId = args["database-orderid"] ?? cart.OrderId;
            List<ReceiptLine> lines = new List<ReceiptLine>();
            foreach (string header in layout.Header)
                lines.Add(new ReceiptLine(header.Replace("{orderid}", orderId.ToString()), ""));
            lines.Add(new ReceiptLine("", ""));
            decimal total = 0m;
            foreach (CartItem item in cart.Items)
            {
                lines.Add(ItemLine("", item));
                total += item.Amount;
                foreach (CartItem charge in item.Charges)
                {
                    lines.Add(ItemLine("  ", charge));
                    total += charge.Amount;
                }
            }
            lines.Add(new ReceiptLine("", ""));
            lines.Add(new ReceiptLine(layout.TotalLabel, FormatAmount(total)));

            mLayout = layout;
            mLines = lines;
            mLog.LogDebug("CreateReceipt: order {0}, {1} lines", orderId, lines.Count);
            return true;
        }

        // Prints the receipt made by CreateReceipt on a thread of its own and raises
        // OnReceiptProgress when done.
        public void PrintReceipt()
        {
            ReceiptLayout layout = mLayout;
            List<ReceiptLine> lines = mLines;
            int copies = Copies;
            ReceiptPrintExporterDevice.ReceiptPrintExporterDevice device = ReceiptPrinterDevice as ReceiptPrintExporterDevice.ReceiptPrintExporterDevice;
            Thread thread = new Thread(() => Print(layout, lines, copies, device));
            thread.IsBackground = true;
            thread.Start();
        }

        private void Print(ReceiptLayout layout, List<ReceiptLine> lines, int copies, ReceiptPrintExporterDevice.ReceiptPrintExporterDevice device)
        {
            ProgressEventType result = ProgressEventType.RECEIPT_PRINT_ERROR;
            try
            {
                if (lines == null)
                {
                    mLog.LogErr("PrintReceipt: no receipt was created");
                }
                else if (device == null)
                {
                    mLog.LogErr("PrintReceipt: no receipt print exporter device");
                }
                else
                {
                    device.BeginReceipt();
                    using (Font font = new Font(layout.FontName, layout.FontSize, GraphicsUnit.Pixel))
                    {
                        for (int copy = 0; copy < copies; copy++)
                        {
                            // the first page is drawn even when there are no lines
                            for (int first = 0; first == 0 || first < lines.Count; first += layout.LinesPerPage)
                            {
                                using (Bitmap page = new Bitmap(layout.Width, layout.Height, PixelFormat.Format24bppRgb))
                                {
                                    using (Graphics g = Graphics.FromImage(page))
                                    {
                                        DrawPage(g, font, layout, lines, first);
                                    }
                                    device.ExportPage(page);
                                }
                            }
                        }
                    }
                    result = ProgressEventType.RECEIPT_DONE;
                }
            }
            catch (Exception x)
            {
                mLog.LogErr("PrintReceipt: {0}", x.ToString());
            }

            ReceiptProgressEventHandler handler = OnReceiptProgress;
            if (handler != null)
                handler(this, new ReceiptProgressEventArgs(result));
        }

        // Draws the page's lines from index first on: each line's text at the left, its amount
        // at the right, the text cut short where the two would meet.
        private void DrawPage(Graphics g, Font font, ReceiptLayout layout, List<ReceiptLine> lines, int first)
        {
            g.Clear(Color.White);
            float width = layout.Width - 2f * layout.Margin;
            float lineHeight = (layout.Height - 2f * layout.Margin) / layout.LinesPerPage;
            using (StringFormat textFormat = new StringFormat(StringFormatFlags.NoWrap))
            using (StringFormat amountFormat = new StringFormat(StringFormatFlags.NoWrap))
            {
                textFormat.Trimming = StringTrimming.EllipsisCharacter;
                amountFormat.Alignment = StringAlignment.Far;
                for (int i = 0; i < layout.LinesPerPage && first + i < lines.Count; i++)
                {
                    ReceiptLine line = lines[first + i];
                    float y = layout.Margin + i * lineHeight;
                    float amountWidth = (line.Amount.Length == 0) ? 0f : g.MeasureString(line.Amount, font).Width;
                    g.DrawString(line.Amount, font, Brushes.Black, new RectangleF(layout.Margin, y, width, lineHeight), amountFormat);
                    g.DrawString(line.Text, font, Brushes.Black, new RectangleF(layout.Margin, y, width - amountWidth, lineHeight), textFormat);
                }
            }
        }

        private static ReceiptLine ItemLine(string indent, CartItem item)
        {
            string name = MediaSupport.Instance.GetTextString(item.Tag ?? item.Identifier);
            return new ReceiptLine(indent + item.Quantity + " " + name, FormatAmount(item.Amount));
        }

        private static string FormatAmount(decimal amount)
        {
            return amount.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private class ReceiptLine
        {
            public string Text;
            public string Amount;

            public ReceiptLine(string text, string amount)
            {
                Text = text;
                Amount = amount;
            }
        }

        private class ReceiptLayout
        {
            public int Width;
            public int Height;
            public int Margin;
            public int LinesPerPage;
            public string FontName;
            public float FontSize;
            public List<string> Header = new List<string>();
            public string TotalLabel;

            public static ReceiptLayout Load(string file)
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                ReceiptLayout layout = new ReceiptLayout();
                layout.Width = int.Parse(Value(doc, "/ReceiptLayout/Page/@Width"), CultureInfo.InvariantCulture);
                layout.Height = int.Parse(Value(doc, "/ReceiptLayout/Page/@Height"), CultureInfo.InvariantCulture);
                layout.Margin = int.Parse(Value(doc, "/ReceiptLayout/Page/@Margin"), CultureInfo.InvariantCulture);
                layout.LinesPerPage = int.Parse(Value(doc, "/ReceiptLayout/Page/@LinesPerPage"), CultureInfo.InvariantCulture);
                layout.FontName = Value(doc, "/ReceiptLayout/Font/@Name");
                layout.FontSize = float.Parse(Value(doc, "/ReceiptLayout/Font/@Size"), CultureInfo.InvariantCulture);
                foreach (XmlNode line in doc.SelectNodes("/ReceiptLayout/Header/Line"))
                    layout.Header.Add(line.InnerText);
                layout.TotalLabel = Value(doc, "/ReceiptLayout/Total");
                if (layout.Width <= 2 * layout.Margin || layout.Height <= 2 * layout.Margin || layout.LinesPerPage < 1)
                    throw new FormatException("page too small for its margins, or no lines per page");
                return layout;
            }

            private static string Value(XmlDocument doc, string xpath)
            {
                XmlNode node = doc.SelectSingleNode(xpath);
                if (node == null)
                    throw new FormatException("missing " + xpath);
                return node.InnerText;
            }
        }
    }
}
