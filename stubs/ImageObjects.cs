// Stand-in for the platform's image object library (Kodak.RetailPlatform.Imaging.ImageObjects):
// an image source adds itself to an order as an Image row, once.
using System.IO;
using Kodak.RetailPlatform.BusinessObjects;
using Kodak.RetailPlatform.Config;
using Kodak.RetailPlatform.Input;
using Kodak.RetailPlatform.ShoppingCart.Conversion;

namespace Kodak.RetailPlatform.Imaging.ImageObjects
{
    public abstract class Source
    {
        public InputMedia MediaObj { get; set; }

        // the Image row, once the source is in the order
        internal IRow ImageRow;

        internal abstract string FileName { get; }

        internal virtual string EnhanceMode
        {
            get { return null; }
        }

        public object AddObjectToOrder(IRow order, object parent, DummyCheck check, ref ConversionErrorType err)
        {
            if (ImageRow == null)
            {
                if (FileName == null || !File.Exists(PathAccessor.Qualify(FileName)))
                {
                    err = ConversionErrorType.FILE_NOT_FOUND;
                    return null;
                }
                IRow image = ((IRowCollection)order.GetChild("ImageCollection")).AddRow();
                image["filename"] = FileName;
                image["enhancemode"] = EnhanceMode;
                if (MediaObj != null)
                {
                    image["mediatype"] = MediaObj.MediaType;
                    image["mediaformat"] = MediaObj.MediaFormat;
                    image["capturedevicemanufacturer"] = MediaObj.CaptureDeviceManufacturer;
                    image["capturedevicemodel"] = MediaObj.CaptureDeviceModel;
                }
                ImageRow = image;
            }
            err = ConversionErrorType.SUCCESS;
            return ImageRow;
        }
    }

    public class FileImageSource : Source
    {
        public string OriginalFileName { get; set; }

        internal override string FileName
        {
            get { return OriginalFileName; }
        }
    }

    // an image file made for an order summary print
    public class OSPFileImageSource : FileImageSource
    {
        public OSPFileImageSource(string fileName)
        {
            OriginalFileName = fileName;
        }

        public string OnRampEnhanceModeOverride { get; set; }

        internal override string EnhanceMode
        {
            get { return OnRampEnhanceModeOverride; }
        }
    }

    public class ImageEdits
    {
        internal Source Source;

        public ImageEdits(Source source)
        {
            Source = source;
        }
    }
}
