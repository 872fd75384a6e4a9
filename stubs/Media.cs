// Stand-in for the platform's localisation library (Kodak.RetailPlatform.Media): strings per
// language from {system-base}\Content\Strings.xml, read on use; a key with no string in the
// current language comes back as the key itself. The file looks like
//   <Strings><Language Name="en-US"><String Key="OrderSummaryPrint.ScanCode">...</String></Language></Strings>
using System.Globalization;
using System.IO;
using System.Xml;
using Kodak.RetailPlatform.Config;

namespace Kodak.RetailPlatform.Media
{
    public class MediaSupport
    {
        private static MediaSupport mInstance = new MediaSupport();
        private string mCurrentLanguage = "en-US";

        public static MediaSupport Instance
        {
            get { return mInstance; }
        }

        public string CurrentLanguage
        {
            get { return mCurrentLanguage; }
            set { mCurrentLanguage = value; }
        }

        public string GetTextString(string key)
        {
            return FindString(key) ?? key;
        }

        // the key of the metric or the English (imperial) variant of a string, where the strings
        // file has one for the measuring system of the current language's region
        public string GetMetricOrEnglishKey(string key)
        {
            string variant = key + (new RegionInfo(new CultureInfo(mCurrentLanguage).Name).IsMetric ? ".Metric" : ".English");
            return (FindString(variant) != null) ? variant : key;
        }

        private string FindString(string key)
        {
            string file = PathAccessor.Qualify(@"{system-base}\Content\Strings.xml");
            if (key == null || !File.Exists(file))
                return null;
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            foreach (XmlElement language in doc.DocumentElement.GetElementsByTagName("Language"))
            {
                if (string.Compare(language.GetAttribute("Name"), mCurrentLanguage, true) != 0)
                    continue;
                foreach (XmlElement text in language.GetElementsByTagName("String"))
                {
                    if (text.GetAttribute("Key") == key)
                        return text.InnerText;
                }
            }
            return null;
        }
    }

    public static class Languages
    {
        public static string CurrentCultureCode
        {
            get { return MediaSupport.Instance.CurrentLanguage; }
        }
    }
}
