// Stand-in for the QrCode.Net library (Gma.QrCodeNet.Encoding), which is not served: only the members that
// src/bi/Login.cs calls. The encoding is handed to the QRCoder package; the modules are drawn with System.Drawing.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using QRCoder;

namespace Gma.QrCodeNet.Encoding
{
    public enum ErrorCorrectionLevel
    {
        L,
        M,
        Q,
        H
    }

    /// <summary>
    /// The dark (true) and light modules of a code, without its quiet zone.
    /// </summary>
    public class BitMatrix
    {
        private readonly bool[,] modules;

        public BitMatrix(int width)
        {
            modules = new bool[width, width];
        }

        public int Width
        {
            get { return modules.GetLength(0); }
        }

        public bool this[int x, int y]
        {
            get { return modules[x, y]; }
            set { modules[x, y] = value; }
        }
    }

    public class QrCode
    {
        public BitMatrix Matrix { get; internal set; }
    }

    public class QrEncoder
    {
        private readonly ErrorCorrectionLevel level;

        public QrEncoder(ErrorCorrectionLevel level)
        {
            this.level = level;
        }

        public bool TryEncode(string content, out QrCode qrCode)
        {
            qrCode = new QrCode();
            try
            {
                QRCodeData data = new QRCodeGenerator().CreateQrCode(content, (QRCodeGenerator.ECCLevel)level);
                int width = 17 + 4 * data.Version;
                int quiet = (data.ModuleMatrix.Count - width) / 2;
                BitMatrix matrix = new BitMatrix(width);
                for (int y = 0; y < width; y++)
                    for (int x = 0; x < width; x++)
                        matrix[x, y] = data.ModuleMatrix[y + quiet][x + quiet];
                qrCode.Matrix = matrix;
                return true;
            }
            catch (QRCoder.Exceptions.DataTooLongException)
            {
                return false;
            }
        }
    }
}

namespace Gma.QrCodeNet.Encoding.Windows.Render
{
    public enum QuietZoneModules
    {
        /// <summary>
        /// Only Two is defined in this stub, unlike QrCode.Net, whose enum also offers other
        /// quiet-zone widths such as zero and four modules.
        /// </summary>
        Two = 2
    }

    /// <summary>
    /// An image of a fixed width in pixels, the modules as large as fit, the code in its middle.
    /// </summary>
    public class FixedCodeSize
    {
        public FixedCodeSize(int qrCodeWidth, QuietZoneModules quietZoneModules)
        {
            QrCodeWidth = qrCodeWidth;
            QuietZoneModules = quietZoneModules;
        }

        public int QrCodeWidth { get; private set; }
        public QuietZoneModules QuietZoneModules { get; private set; }
    }

    public class GraphicsRenderer
    {
        private readonly FixedCodeSize size;
        private readonly Brush darkBrush;
        private readonly Brush lightBrush;

        public GraphicsRenderer(FixedCodeSize size, Brush darkBrush, Brush lightBrush)
        {
            this.size = size;
            this.darkBrush = darkBrush;
            this.lightBrush = lightBrush;
        }

        public void WriteToStream(BitMatrix matrix, ImageFormat imageFormat, Stream stream)
        {
            int width = size.QrCodeWidth;
            int modules = matrix.Width + 2 * (int)size.QuietZoneModules;
            int moduleSize = width / modules;
            int offset = (width - moduleSize * matrix.Width) / 2;
            using (Bitmap bitmap = new Bitmap(width, width))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.FillRectangle(lightBrush, 0, 0, width, width);
                    for (int y = 0; y < matrix.Width; y++)
                        for (int x = 0; x < matrix.Width; x++)
                            if (matrix[x, y])
                                graphics.FillRectangle(darkBrush, offset + x * moduleSize, offset + y * moduleSize, moduleSize, moduleSize);
                }
                bitmap.Save(stream, imageFormat);
            }
        }
    }
}
