// Stand-in for the platform's imaging spec file classes (Kodak.RetailPlatform.Imaging.Common.CTS):
// a spec file is XML read and written with XmlSerializer. It holds canvases, a canvas holds
// layers, and a layer holds one item; an image item has a label and an image source, which may
// be an image file. Elements this stand-in does not know are skipped when reading.
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Kodak.RetailPlatform.Imaging.Common.CTS
{
    [XmlRoot("CTSFile")]
    public class CTSFile
    {
        private static readonly XmlSerializer mSerializer = new XmlSerializer(typeof(CTSFile));

        private List<Canvas> mCanvas = new List<Canvas>();

        [XmlElement("Canvas")]
        public List<Canvas> Canvas
        {
            get { return mCanvas; }
            set { mCanvas = value ?? new List<Canvas>(); }
        }

        public static CTSFile ReadFile(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                return (CTSFile)mSerializer.Deserialize(stream);
            }
        }

        public static void WriteFile(CTSFile file, string path)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.Encoding = new UTF8Encoding(false);
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            namespaces.Add("", "");
            using (XmlWriter writer = XmlWriter.Create(path, settings))
            {
                mSerializer.Serialize(writer, file, namespaces);
            }
        }
    }

    public class Canvas
    {
        private List<Layer> mLayer = new List<Layer>();

        [XmlElement("Layer")]
        public List<Layer> Layer
        {
            get { return mLayer; }
            set { mLayer = value ?? new List<Layer>(); }
        }
    }

    public class Layer
    {
        // The element name says the kind of item; further kinds get an XmlElement line each.
        [XmlElement("Image", typeof(Image))]
        public object Item { get; set; }
    }

    public class Image
    {
        [XmlAttribute("Label")]
        public string Label { get; set; }

        [XmlElement("ImageSource")]
        public ImageSource ImageSource { get; set; }
    }

    public class ImageSource
    {
        [XmlElement("ImageFile", typeof(ImageFile))]
        public object Item { get; set; }
    }

    public class ImageFile
    {
        [XmlAttribute("Pathname")]
        public string Pathname { get; set; }
    }
}
