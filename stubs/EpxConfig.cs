// Stand-in for the EPX config COM library (EPXCONFIGLib): values of the platform's settings tree
// by their path, the last part of the path naming the value.
using Kodak.RetailPlatform.Config;

namespace EPXCONFIGLib
{
    public interface IEpxConfig
    {
        object GetValue(string path);
    }

    public interface IEpxConfigMaintenance
    {
        bool DataItemExists(string path);
    }

    public class EpxConfigClass : IEpxConfig, IEpxConfigMaintenance
    {
        public object GetValue(string path)
        {
            int last = path.LastIndexOf('\\');
            return Cfg.GetString(path.Substring(0, last + 1), path.Substring(last + 1), null);
        }

        public bool DataItemExists(string path)
        {
            return GetValue(path) != null;
        }
    }
}
