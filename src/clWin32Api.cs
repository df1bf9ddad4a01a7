/*
 * Declares Win32 user32 and gdi32 functions, constants and structures through P/Invoke for screen
 * and cursor capture. They cover screen size from GetSystemMetrics, device contexts for the
 * desktop, memory DCs and bitmaps to copy into with BitBlt, DIB sections for direct pixel access,
 * and cursor and icon queries for drawing the pointer. Handles from these functions are unmanaged
 * and must be released with the matching call: ReleaseDC, DeleteDC, DeleteObject or DestroyIcon.
 */
using System;
using System.Runtime.InteropServices;

namespace PrClient
{
  public class clWin32Api
  {
    /// <summary>
    /// Indexes for GetSystemMetrics that give the primary screen width and height in pixels.
    /// </summary>
    public const int SM_CXSCREEN = 0;
    public const int SM_CYSCREEN = 1;

    /// <summary>
    /// Bit in CURSORINFO.flags that is set when the cursor is visible.
    /// </summary>
    public const int CURSOR_SHOWING = 0x01;

    /// <summary>
    /// Raster operation codes for BitBlt and PatBlt: SRCCOPY copies the source and BLACKNESS fills
    /// the target with black.
    /// </summary>
    public const int SRCCOPY = 0xcc0020;
    public const int SRCINVERT = 0x660046;       /* dest = source XOR dest   */
    public const int BLACKNESS = 0x42;


    /// <summary>
    /// BI_RGB marks uncompressed pixels, and DIB_RGB_COLORS says the color table holds RGB values,
    /// as CreateDIBSection expects.
    /// </summary>
    public static uint BI_RGB = 0;
    public static uint DIB_RGB_COLORS = 0;

    public struct POINT
    {
      public int x;
      public int y;
    }
    /// <summary>
    /// cbSize must be set to the size of this structure before calling GetCursorInfo.
    /// </summary>
    public struct CURSORINFO
    {
      public Int32 cbSize;
      public Int32 flags;
      public IntPtr hCursor;
      public POINT ptScreenPos;
    }
    /// <summary>
    /// GetIconInfo creates the hbmMask and hbmColor bitmaps, which the caller must free with
    /// DeleteObject.
    /// </summary>
    public struct ICONINFO
    {
      public bool fIcon;
      public Int32 xHotspot;
      public Int32 yHotspot;
      public IntPtr hbmMask;
      public IntPtr hbmColor;
    }

    /// <summary>
    /// Bitmap header followed by a 256-entry color table laid out inline, enough for a palette of
    /// up to 8 bits per pixel. A negative biHeight describes a top-down image.
    /// </summary>
    public struct BITMAPINFO
    {
      public uint biSize;
      public int biWidth;
      public int biHeight;
      public Int16 biPlanes;
      public Int16 biBitCount;
      public uint biCompression;
      public uint biSizeImage;
      public int biXPelsPerMeter;
      public int biYPelsPerMeter;
      public uint biClrUsed;
      public uint biClrImportant;

      [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
      public uint[] cols;
    }

    /* GDI-functions */
    [DllImport("user32.dll")]
    public static extern IntPtr GetDesktopWindow();
    [DllImport("user32.dll")]
    public static extern IntPtr GetDC(IntPtr ptr);        //hDC
    [DllImport("user32.dll")]         //Get Screen Width and Height i.e even Desktop  
    public static extern int GetSystemMetrics(int nIndex);
    [DllImport("user32.dll")]
    public static extern IntPtr GetWindowDC(Int32 ptr);
    [DllImport("user32.dll")]
    public static extern IntPtr ReleaseDC(IntPtr hWnd, IntPtr hDc);
    [DllImport("user32.dll")]
    public static extern bool GetCursorInfo(out CURSORINFO pci);
    /// <summary>
    /// Returns a new icon handle that must be freed with DestroyIcon.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern IntPtr CopyIcon(IntPtr hIcon);
    [DllImport("user32.dll")]
    public static extern bool GetIconInfo(IntPtr hIcon, out ICONINFO piconinfo);
    [DllImport("user32.dll")]
    public static extern Int32 DestroyIcon(IntPtr hIcon);

    [DllImport("gdi32.dll")]
    public static extern IntPtr CreateDC(IntPtr lpszDriver, string lpszDevice, IntPtr lpszOutput, IntPtr lpInitData);
    [DllImport("gdi32.dll")]
    public static extern IntPtr DeleteDC(IntPtr hDc);
    [DllImport("gdi32.dll")]
    public static extern IntPtr DeleteObject(IntPtr hDc);
    [DllImport("gdi32.dll")]
    public static extern bool BitBlt(IntPtr hdcDest,   // handle to destination DC
                int xDest,    // x-coord of destination upper-left corner
                int yDest,    // y-coord of destination upper-left corner
                int wDest,    // width of destination rectangle
                int hDest,    // height of destination rectangle
                IntPtr hdcSource,   // handle to source DC
                int xSrc,     // x-coordinate of source upper-left corner
                int ySrc,     // y-coordinate of source upper-left corner
                int RasterOp  // raster operation code
        );
    [DllImport("gdi32.dll")]
    public static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int nWidth, int nHeight);
    [DllImport("gdi32.dll")]
    public static extern IntPtr CreateCompatibleDC(IntPtr hdc);
    [DllImport("gdi32.dll")]
    public static extern IntPtr SelectObject(IntPtr hdc, IntPtr bmp);
    /// <summary>
    /// Flushes batched GDI drawing so the pixels in a DIB section are current before they are read.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern int GdiFlush();
    [DllImport("gdi32")]
    public static extern int PatBlt(IntPtr hdc, int x,  int y, int nWidth, int nHeight,  int dwRop);
    /// <summary>
    /// Returns the bitmap handle and sets bits to its pixel memory, which stays valid until the
    /// bitmap is deleted.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFO bmi, uint Usage, ref IntPtr bits, IntPtr hSection, uint dwOffset);
    [DllImport("user32")]
    public static extern int DrawIcon(IntPtr hdc, int x, int y, IntPtr hIcon);
  }
}
