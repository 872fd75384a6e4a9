// Stand-in for the QR code encoder library (ThoughtWorks.QRCode.Codec), which no package registry
// serves: the encoding is handed on to ZXing.Net. ZXing picks the data mode (numeric,
// alphanumeric or byte) that the text needs, so text outside the mode asked for (lowercase
// letters, for one) is still encoded as it is. The bitmap keeps a quiet zone round the code and
// has QRCodeScale pixels per module.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using ZXing.QrCode.Internal;

namespace ThoughtWorks.QRCode.Codec
{
    public class QRCodeEncoder
    {
        public enum ENCODE_MODE
        {
            ALPHA_NUMERIC
        }

        public enum ERROR_CORRECTION
        {
            L,
            M,
            Q,
            H
        }

        // Width of the quiet zone on each side, in modules (the QR standard asks for 4).
        private const int QuietZone = 4;

        private ENCODE_MODE mQRCodeEncodeMode = ENCODE_MODE.ALPHA_NUMERIC;
        private ERROR_CORRECTION mQRCodeErrorCorrect = ERROR_CORRECTION.M;
        private int mQRCodeVersion = 7;
        private int mQRCodeScale = 4;

        public ENCODE_MODE QRCodeEncodeMode
        {
            get { return mQRCodeEncodeMode; }
            set { mQRCodeEncodeMode = value; }
        }

        public ERROR_CORRECTION QRCodeErrorCorrect
        {
            get { return mQRCodeErrorCorrect; }
            set { mQRCodeErrorCorrect = value; }
        }

        // 1 to 40; 0 takes the smallest version that holds the text.
        public int QRCodeVersion
        {
            get { return mQRCodeVersion; }
            set { mQRCodeVersion = value; }
        }

        // Pixels per module.
        public int QRCodeScale
        {
            get { return mQRCodeScale; }
            set { mQRCodeScale = value; }
        }

        public Bitmap Encode(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                throw new ArgumentException("There is no text to encode.", "data");
            }
            if (mQRCodeVersion < 0 || mQRCodeVersion > 40)
            {
                throw new ArgumentOutOfRangeException("QRCodeVersion", mQRCodeVersion, "The QR code version must be 0 to 40.");
            }
            if (mQRCodeScale < 1)
            {
                throw new ArgumentOutOfRangeException("QRCodeScale", mQRCodeScale, "The QR code scale must be at least 1.");
            }

            QrCodeEncodingOptions options = new QrCodeEncodingOptions();
            options.ErrorCorrection = ToErrorCorrectionLevel(mQRCodeErrorCorrect);
            options.Margin = QuietZone;
            if (mQRCodeVersion > 0)
            {
                options.QrVersion = mQRCodeVersion;
            }
            if (!IsLatin1(data))
            {
                // ZXing's byte mode defaults to ISO-8859-1; other text goes as UTF-8 (with an ECI).
                options.CharacterSet = "UTF-8";
            }

            BarcodeWriter writer = new BarcodeWriter();
            writer.Format = BarcodeFormat.QR_CODE;
            writer.Options = options;

            // With no width or height given, the matrix has one cell per module (quiet zone
            // included); the bitmap is then drawn from it at the scale asked for.
            BitMatrix matrix = writer.Encode(data);

            MemoryStream stream = new MemoryStream();
            using (Bitmap drawn = new Bitmap(matrix.Width * mQRCodeScale, matrix.Height * mQRCodeScale, PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(drawn))
                {
                    g.Clear(Color.White);
                    for (int y = 0; y < matrix.Height; y++)
                    {
                        for (int x = 0; x < matrix.Width; x++)
                        {
                            if (matrix[x, y])
                            {
                                g.FillRectangle(Brushes.Black, x * mQRCodeScale, y * mQRCodeScale, mQRCodeScale, mQRCodeScale);
                            }
                        }
                    }
                }
                drawn.Save(stream, ImageFormat.Bmp);
            }

            // Loaded back from BMP data, the bitmap's own format is BMP, so that Save(path) with no
            // format writes a BMP file (a bitmap made in memory would be written as PNG). The
            // stream stays with the bitmap, as GDI+ asks.
            stream.Position = 0;
            return new Bitmap(stream);
        }

        private static ErrorCorrectionLevel ToErrorCorrectionLevel(ERROR_CORRECTION level)
        {
            switch (level)
            {
                case ERROR_CORRECTION.L:
                    return ErrorCorrectionLevel.L;
                case ERROR_CORRECTION.Q:
                    return ErrorCorrectionLevel.Q;
                case ERROR_CORRECTION.H:
                    return ErrorCorrectionLevel.H;
                default:
                    return ErrorCorrectionLevel.M;
            }
        }

        private static bool IsLatin1(string text)
        {
            foreach (char c in text)
            {
                if (c > '\u00FF')
                {
                    return false;
                }
            }
            return true;
        }
    }
}
