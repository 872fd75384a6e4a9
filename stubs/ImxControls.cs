// Stand-in for the imaging renderer COM libraries (IMX*CTRLLib): plain controls that link to
// each other by ControlName(). Sizes are in inches. The preview chain of a product reports the
// size of the product's image; the file sink checks that every control of its graph can be
// reached and writes a white image of the resolution that the graph asks for to its Filename.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace IMXRESSELECTOPERATIONCTRLLib
{
    public interface IImxTransform
    {
        string ControlName();
        double GetWidth(int level);
        double GetHeight(int level);
    }

    public interface IImxResSelectOperation
    {
        string Label { get; set; }
        string ImageSource { get; set; }
        bool UseFixedResolution { get; set; }
        int XResolution { get; set; }
        int YResolution { get; set; }
        string ControlName();
    }

    // every control, by the name that ControlName() gave it
    public abstract class ImxControl
    {
        private static Dictionary<string, ImxControl> mControls = new Dictionary<string, ImxControl>();
        private static int mCount = 0;
        private string mName;

        public string Label { get; set; }

        public string ControlName()
        {
            lock (mControls)
            {
                if (mName == null)
                {
                    mName = string.Format("{0}#{1}", Label, ++mCount);
                    mControls[mName] = this;
                }
                return mName;
            }
        }

        // the names of the controls that this one reads from
        internal virtual string[] Sources
        {
            get { return new string[0]; }
        }

        internal static ImxControl Find(string name)
        {
            lock (mControls)
            {
                ImxControl control;
                if (name == null || !mControls.TryGetValue(name, out control))
                    throw new InvalidOperationException("No imaging control named " + name);
                return control;
            }
        }

        internal void CheckGraph()
        {
            foreach (string source in Sources)
                Find(source).CheckGraph();
        }
    }

    public class ImxResSelectOperationClass : ImxControl, IImxResSelectOperation
    {
        public string ImageSource { get; set; }
        public bool UseFixedResolution { get; set; }
        public int XResolution { get; set; }
        public int YResolution { get; set; }

        internal override string[] Sources
        {
            get { return new string[] { ImageSource }; }
        }
    }

    // the preview of a product: its image file
    public class ImxPreviewChain : ImxControl, IImxTransform
    {
        private double mWidth;
        private double mHeight;

        public ImxPreviewChain(string imageFile)
        {
            Label = "Preview";
            using (System.Drawing.Image image = System.Drawing.Image.FromFile(imageFile))
            {
                mWidth = image.Width / image.HorizontalResolution;
                mHeight = image.Height / image.VerticalResolution;
            }
        }

        public double GetWidth(int level)
        {
            return mWidth;
        }

        public double GetHeight(int level)
        {
            return mHeight;
        }
    }
}

namespace IMXCONSTANTSOURCECTRLLib
{
    public enum ImxColorSpace
    {
        IMX_CS_SRGB
    }

    public enum ImxDataType
    {
        IMX_DT_UINT8
    }

    public enum ImxSpatialUnit
    {
        IMX_SU_INCH
    }

    public interface IImxConstantSource
    {
        string Label { get; set; }
        int Channels { get; set; }
        ImxColorSpace ColorSpace { get; set; }
        ImxDataType DataType { get; set; }
        double Code0 { get; set; }
        double Code1 { get; set; }
        double Code2 { get; set; }
        ImxSpatialUnit UnitOfMeasure { get; set; }
        double ImageWidth { get; set; }
        double ImageHeight { get; set; }
        string ControlName();
    }

    public class ImxConstantSourceClass : IMXRESSELECTOPERATIONCTRLLib.ImxControl, IImxConstantSource
    {
        public int Channels { get; set; }
        public ImxColorSpace ColorSpace { get; set; }
        public ImxDataType DataType { get; set; }
        public double Code0 { get; set; }
        public double Code1 { get; set; }
        public double Code2 { get; set; }
        public ImxSpatialUnit UnitOfMeasure { get; set; }
        public double ImageWidth { get; set; }
        public double ImageHeight { get; set; }
    }
}

namespace IMXCOMPOSITEOPERATIONCTRLLib
{
    public interface IImxCompositeOperation
    {
        string Label { get; set; }
        string ImageSource { get; set; }
        string ForegroundSource { get; set; }
        double XPos { get; set; }
        double YPos { get; set; }
        string ControlName();
    }

    public class ImxCompositeOperationClass : IMXRESSELECTOPERATIONCTRLLib.ImxControl, IImxCompositeOperation
    {
        public string ImageSource { get; set; }
        public string ForegroundSource { get; set; }
        public double XPos { get; set; }
        public double YPos { get; set; }

        internal override string[] Sources
        {
            get { return new string[] { ImageSource, ForegroundSource }; }
        }
    }
}

namespace IMXRESAMPLEOPERATIONCTRLLib
{
    public enum ImxSpatialUnit
    {
        IMX_SU_INCH
    }

    public interface IImxResampleOperation
    {
        string Label { get; set; }
        ImxSpatialUnit UnitOfMeasure { get; set; }
        double ImageWidth { get; set; }
        double ImageHeight { get; set; }
        string ImageSource { get; set; }
        string ControlName();
    }

    public class ImxResampleOperationClass : IMXRESSELECTOPERATIONCTRLLib.ImxControl, IImxResampleOperation, IMXRESSELECTOPERATIONCTRLLib.IImxTransform
    {
        public ImxSpatialUnit UnitOfMeasure { get; set; }
        public double ImageWidth { get; set; }
        public double ImageHeight { get; set; }
        public string ImageSource { get; set; }

        internal override string[] Sources
        {
            get { return new string[] { ImageSource }; }
        }

        public double GetWidth(int level)
        {
            return ImageWidth;
        }

        public double GetHeight(int level)
        {
            return ImageHeight;
        }
    }
}

namespace IMXCOMFILESINKCTRLLib
{
    public interface IImxComFileSink
    {
        string Label { get; set; }
        string ImageSource { get; set; }
        string Filename { get; set; }
        void Render();
    }

    public class ImxComFileSinkClass : IMXRESSELECTOPERATIONCTRLLib.ImxControl, IImxComFileSink
    {
        public string ImageSource { get; set; }
        public string Filename { get; set; }

        internal override string[] Sources
        {
            get { return new string[] { ImageSource }; }
        }

        public void Render()
        {
            CheckGraph();
            IMXRESSELECTOPERATIONCTRLLib.ImxResSelectOperationClass resolution = Find(ImageSource) as IMXRESSELECTOPERATIONCTRLLib.ImxResSelectOperationClass;
            if (resolution == null || !resolution.UseFixedResolution)
                throw new InvalidOperationException("The file sink needs a fixed resolution to render " + Filename);
            using (Bitmap bitmap = new Bitmap(resolution.XResolution, resolution.YResolution, PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.Clear(Color.White);
                }
                bitmap.Save(Filename, ImageFormat.Bmp);
            }
        }
    }
}
