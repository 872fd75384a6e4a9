// Stand-in for the platform's lab order ID library (Kodak.RetailPlatform.LabOrderIDGen): the lab
// order ID of a destination is its format (setting LabOrderIDGen\<destination>\Format, e.g.
// "LAB{0:D6}") applied to the order ID; a destination with no format has no generator.
using Kodak.RetailPlatform.Config;

namespace Kodak.RetailPlatform.LabOrderIDGen
{
    public interface ILabOrderIDGenerator
    {
        string GetLabOrderID(int orderId);
    }

    public class LabOrderIDFactory
    {
        private static LabOrderIDFactory mInstance = new LabOrderIDFactory();

        public static LabOrderIDFactory Instance
        {
            get { return mInstance; }
        }

        public ILabOrderIDGenerator GetLabOrderIDGen(string destination)
        {
            string format = (destination == null) ? "" : Cfg.GetString(@"LabOrderIDGen\" + destination, "Format");
            return (format.Length == 0) ? null : new FormatGenerator(format);
        }

        private class FormatGenerator : ILabOrderIDGenerator
        {
            private string mFormat;

            public FormatGenerator(string format)
            {
                mFormat = format;
            }

            public string GetLabOrderID(int orderId)
            {
                return string.Format(mFormat, orderId);
            }
        }
    }
}
