/*
 * Looks up the Windows shell's icon for a file name and turns it into an Avalonia bitmap.
 * GetIconAsync asks SHGetFileInfo for an icon handle, using the file-attributes flag so only the
 * name is consulted. Render then draws that handle into a 32-bit DIB section selected into a
 * memory DC and copies the rows into a WriteableBitmap. Every native object is released in a
 * finally block: the icon by GetIconAsync, and the DC, the DIB and the original selection by
 * Render. The work is synchronous, and the returned Task is already completed.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Norrebex.UI.Services;

/// <summary>
/// The Windows shell's icon for a file type (what Explorer shows), read by extension only, so
/// the file need not exist on disk. Only created on Windows (<see cref="FileIconProviders"/>).
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsShellIconProvider : IFileIconProvider
{
    private const uint ShgfiIcon = 0x100, ShgfiLargeIcon = 0x0, ShgfiSmallIcon = 0x1, ShgfiUseFileAttributes = 0x10;
    private const uint FileAttributeNormal = 0x80, DiNormal = 0x3;

    public Task<IImage?> GetIconAsync(string fileName, string path, int pixelSize)
    {
        // The shell has two sizes; the small one is 16 px, the large one 32 px.
        var large = pixelSize > 16;
        var info = new ShFileInfo();
        // Path.GetExtension keeps the dot, e.g. "report.pdf" gives ".pdf"; a name without an
        // extension is passed whole rather than as an empty string.
        var extension = Path.GetExtension(fileName);
        var flags = ShgfiIcon | ShgfiUseFileAttributes | (large ? ShgfiLargeIcon : ShgfiSmallIcon);
        // A zero return or a zero handle means no icon, so null is returned and there is nothing
        // to destroy.
        if (SHGetFileInfo(extension.Length > 0 ? extension : fileName, FileAttributeNormal, ref info,
                (uint)Marshal.SizeOf<ShFileInfo>(), flags) == 0 || info.hIcon == 0)
            return Task.FromResult<IImage?>(null);
        try
        {
            // pixelSize only picks the shell size: 24 renders at 32 and 12 at 16, so the bitmap
            // can differ from the size asked for.
            return Task.FromResult<IImage?>(Render(info.hIcon, large ? 32 : 16));
        }
        finally
        {
            // Runs after Render has copied the pixels into the bitmap, so the bitmap holds no
            // reference to the handle.
            DestroyIcon(info.hIcon);
        }
    }

    /// <summary>Draws the icon into a 32-bit top-down DIB and copies its premultiplied pixels.</summary>
    private static unsafe WriteableBitmap? Render(nint icon, int size)
    {
        // The negative height makes the DIB top-down, so row 0 of bits is the top row and rows
        // copy in order; biCompression left at 0 means uncompressed RGB.
        var header = new BitmapInfoHeader
        {
            biSize = (uint)Marshal.SizeOf<BitmapInfoHeader>(),
            biWidth = size,
            biHeight = -size,
            biPlanes = 1,
            biBitCount = 32,
        };
        var dc = CreateCompatibleDC(0);
        // bits receives a pointer to the section's pixel memory, which stays valid until
        // DeleteObject in the finally block.
        var dib = CreateDIBSection(dc, ref header, 0, out var bits, 0, 0);
        if (dib == 0)
        {
            DeleteDC(dc);
            return null;
        }
        // The DC's previous object is kept so it can be selected back before the DIB is deleted,
        // since GDI objects still selected into a DC must not be deleted.
        var old = SelectObject(dc, dib);
        try
        {
            if (!DrawIconEx(dc, 0, 0, icon, size, size, 0, 0, DiNormal))
                return null;
            // Makes sure GDI has finished drawing into the section before its memory is read
            // directly.
            GdiFlush();
            var bitmap = new WriteableBitmap(new PixelSize(size, size), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
            using var target = bitmap.Lock();
            for (var row = 0; row < size; row++)
                Buffer.MemoryCopy((byte*)bits + row * size * 4, (byte*)target.Address + row * target.RowBytes, target.RowBytes, size * 4);
            return bitmap;
        }
        finally
        {
            SelectObject(dc, old);
            DeleteObject(dib);
            DeleteDC(dc);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileInfo
    {
        public nint hIcon;
        public int iIcon;
        public uint dwAttributes;
        /// <summary>
        /// The fixed lengths reproduce the native layout, so Marshal.SizeOf yields the size
        /// SHGetFileInfo expects in cbFileInfo.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public uint biSize;
        public int biWidth, biHeight;
        public ushort biPlanes, biBitCount;
        public uint biCompression, biSizeImage;
        public int biXPelsPerMeter, biYPelsPerMeter;
        public uint biClrUsed, biClrImportant;
        // The one RGBQUAD a BITMAPINFO ends with; unused for 32-bit pixels.
        public uint bmiColors;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SHGetFileInfo(string pszPath, uint dwFileAttributes, ref ShFileInfo psfi, uint cbFileInfo, uint uFlags);
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint hIcon);
    [DllImport("user32.dll")]
    private static extern bool DrawIconEx(nint hdc, int x, int y, nint hIcon, int cx, int cy, uint step, nint brush, uint flags);
    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleDC(nint hdc);
    [DllImport("gdi32.dll")]
    private static extern nint CreateDIBSection(nint hdc, ref BitmapInfoHeader bmi, uint usage, out nint bits, nint section, uint offset);
    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint hdc, nint obj);
    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(nint hdc);
    [DllImport("gdi32.dll")]
    private static extern bool GdiFlush();
}
