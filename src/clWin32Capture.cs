using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace PrClient
{
  /// <summary>
  /// stellt den übertragenen Desktop (DIB mit BI_RGB: 16 Bit 5-5-5, 24 Bit B,G,R oder 32 Bit B,G,R,x) als Bitmap dar
  /// </summary>
  public class clWin32Capture
  {
    private int Bildformat;
    private int Breite;
    private int Hoehe;
    private int Zeilenlaenge;
    private int[] Pixel;

    /// <summary>
    /// bereitet die Anzeige für Bilder dieses Formats und dieser Größe vor
    /// </summary>
    public void ShowDesktopCreate(int Bildformat, int Breite, int Hoehe)
    {
      this.Bildformat = Bildformat;
      this.Breite = Breite;
      this.Hoehe = Hoehe;
      // jede DIB-Zeile ist auf ein Vielfaches von 4 Bytes aufgefüllt
      Zeilenlaenge = ((Breite * Bildformat + 31) / 32) * 4;
      Pixel = new int[Breite * Hoehe];
    }

    /// <summary>
    /// erstellt aus den entpackten Bilddaten ein neues Bitmap
    /// </summary>
    public Bitmap ShowDesktop(byte[] Daten)
    {
      int BytesProPixel = Bildformat / 8;
      for (int y = 0; y < Hoehe; y++)
      {
        // die Zeilen der DIB stehen von unten nach oben
        int Zeile = (Hoehe - 1 - y) * Zeilenlaenge;
        for (int x = 0; x < Breite; x++)
        {
          int i = Zeile + x * BytesProPixel;
          int Farbe;
          if (Bildformat == 16)
          {
            int Wert = Daten[i] | (Daten[i + 1] << 8);
            Farbe = (AufAchtBit(Wert >> 10) << 16) | (AufAchtBit(Wert >> 5) << 8) | AufAchtBit(Wert);
          }
          else
            Farbe = (Daten[i + 2] << 16) | (Daten[i + 1] << 8) | Daten[i];
          Pixel[y * Breite + x] = unchecked((int)0xFF000000) | Farbe;
        }
      }

      Bitmap Bmp = new Bitmap(Breite, Hoehe, PixelFormat.Format32bppArgb);
      BitmapData BmpDaten = Bmp.LockBits(new Rectangle(0, 0, Breite, Hoehe), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
      Marshal.Copy(Pixel, 0, BmpDaten.Scan0, Pixel.Length);
      Bmp.UnlockBits(BmpDaten);
      return Bmp;
    }

    /// <summary>
    /// gibt frei, was ShowDesktopCreate angelegt hat
    /// </summary>
    public void ShowDesktopRelease()
    {
      Pixel = null;
    }

    private static int AufAchtBit(int Wert)
    {
      Wert &= 31;
      return (Wert << 3) | (Wert >> 2);
    }
  }
}
