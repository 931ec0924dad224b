// Stand-in for the Paloma TargaImage library: only the member ServerCommunicator calls.
// Decoding is handed to the Pfim package; Pfim picks the format from the file, so the texconv
// stand-in uses this class for DDS files as well.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Paloma
{
    public class TargaImage
    {
        public Bitmap Image { get; private set; }

        public TargaImage(string path)
        {
            using (var decoded = Pfim.Pfim.FromFile(path))
            {
                var format = decoded.Format == Pfim.ImageFormat.Rgba32 ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb;
                Image = new Bitmap(decoded.Width, decoded.Height, format);
                var bits = Image.LockBits(new Rectangle(0, 0, decoded.Width, decoded.Height), ImageLockMode.WriteOnly, format);
                for (int y = 0; y < decoded.Height; y++)
                {
                    Marshal.Copy(decoded.Data, y * decoded.Stride, bits.Scan0 + y * bits.Stride, decoded.Width * decoded.BitsPerPixel / 8);
                }
                Image.UnlockBits(bits);
            }
        }
    }
}
