/*
 * Builds a 3 x 2 bottom-up DIB by hand for each pixel format, packs it with Deflate and unpacks it
 * with FormMain's private static Entpacken through reflection. It then renders the result with
 * clWin32Capture and checks the image's orientation and colours.
 */
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Xunit;

namespace PrClient.Tests
{
    /// <summary>
    /// ein Bild der Leitung 3, wie bwLeitung3_DoWork es entpackt und anzeigt
    /// </summary>
    public class clWin32CaptureTests
    {
        [Theory]
        [InlineData(16)]
        [InlineData(24)]
        [InlineData(32)]
        public void Bild_steht_mit_der_obersten_Zeile_oben(int Bildformat)
        {
            // 3 x 2 Pixel: bei 16 und 24 Bit wird jede Zeile aufgefüllt, die Füllbytes sind kein Weiß
            int Zeilenlaenge = ((3 * Bildformat + 31) / 32) * 4;
            // Row length for 16 bit is (48+31)/32*4 = 8 bytes with 6 used; for 24 bit it is 12
            // bytes with 9 used; for 32 bit it is 12 bytes with no padding.
            byte[] Daten = new byte[Zeilenlaenge * 2];
            for (int i = 0; i < Daten.Length; i++)
                Daten[i] = 0x55;
            for (int i = 0; i < 6; i++)
                Pixel(Daten, Bildformat, i % 3 * (Bildformat / 8) + i / 3 * Zeilenlaenge, Color.White);
            Pixel(Daten, Bildformat, Zeilenlaenge, Color.Red);                        // oben links: letzte Zeile der DIB
            Pixel(Daten, Bildformat, 2 * (Bildformat / 8), Color.Blue);               // unten rechts: erste Zeile der DIB

            MemoryStream ms = new MemoryStream();
            using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Compress))
                ds.Write(Daten, 0, Daten.Length);
            MethodInfo Entpacken = typeof(FormMain).GetMethod("Entpacken", BindingFlags.NonPublic | BindingFlags.Static);
            // The second argument is the unpacked length.
            byte[] Entpackt = (byte[])Entpacken.Invoke(null, new object[] { ms.ToArray(), Daten.Length });

            clWin32Capture cc = new clWin32Capture();
            cc.ShowDesktopCreate(Bildformat, 3, 2);
            Bitmap Bmp = cc.ShowDesktop(Entpackt);
            cc.ShowDesktopRelease();

            Assert.Equal(new Size(3, 2), Bmp.Size);
            Assert.Equal(Color.Red.ToArgb(), Bmp.GetPixel(0, 0).ToArgb());
            Assert.Equal(Color.White.ToArgb(), Bmp.GetPixel(1, 0).ToArgb());
            Assert.Equal(Color.White.ToArgb(), Bmp.GetPixel(0, 1).ToArgb());
            Assert.Equal(Color.Blue.ToArgb(), Bmp.GetPixel(2, 1).ToArgb());
        }

        private static void Pixel(byte[] Daten, int Bildformat, int i, Color Farbe)
        {
            if (Bildformat == 16)
            {
                // Keeps the top five bits of each channel; AufAchtBit turns 31 back into 255, so
                // white, red and blue match exactly at 16 bit.
                int Wert = ((Farbe.R >> 3) << 10) | ((Farbe.G >> 3) << 5) | (Farbe.B >> 3);
                Daten[i] = (byte)Wert;
                Daten[i + 1] = (byte)(Wert >> 8);
                return;
            }
            Daten[i] = Farbe.B;
            Daten[i + 1] = Farbe.G;
            Daten[i + 2] = Farbe.R;
        }
    }
}
