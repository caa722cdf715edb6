/*
 * Asks the Windows shell for a file's image the way Explorer does: a thumbnail first, then the
 * file type's icon, returned as a Bitmap the caller owns. For turns the path into a shell item
 * with SHCreateItemFromParsingName and calls GetImage. It then passes the HBITMAP to WithAlpha,
 * which copies it into managed bitmaps before the handle is deleted; HasAlpha decides which copy
 * to keep.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ZensaVik.Core;

namespace PDFCompressor;

/// <summary>What Explorer itself shows for a file: its thumbnail, or the file type's own icon
/// when there is no thumbnail, taken from <c>IShellItemImageFactory</c> so no Word or PDF
/// library needs to be there to ask.</summary>
internal static class Thumbnails
{
    private const int BiggerSizeOk = 0x01;          // SIIGBF_BIGGERSIZEOK: accepts a larger natural size
    private const int IconOnly = 0x04;              // SIIGBF_ICONONLY: the type's own icon, no preview handler
    private const int ThumbnailOnly = 0x08;         // SIIGBF_THUMBNAILONLY: fails outright without a thumbnail

    /// <summary>The preview of <paramref name="path"/>, square and <paramref name="size"/> pixels, or
    /// null when Windows has neither a thumbnail nor the file type's icon for it. The caller decides
    /// what to show for that, rather than this making one up.</summary>
    public static Bitmap? For(string path, int size)
    {
        // ThumbnailOnly comes first so a real preview wins. When GetImage fails, returns no
        // bitmap, or an exception is logged, the loop falls back to IconOnly.
        foreach (var flags in new[] { ThumbnailOnly, IconOnly })
        {
            try
            {
                var iid = typeof(IShellItemImageFactory).GUID;
                // If the path can't become a shell item, neither pass could succeed, so the method
                // gives up at once.
                if (SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out var factory) != 0 || factory is null)
                    return null;
                try
                {
                    if (factory.GetImage(new SIZE { cx = size, cy = size }, flags | BiggerSizeOk, out var hbitmap) != 0 || hbitmap == IntPtr.Zero)
                        continue;
                    // The finally deletes the HBITMAP after WithAlpha has copied it, whether the
                    // copy succeeded or threw.
                    try { return WithAlpha(hbitmap); }
                    finally { DeleteObject(hbitmap); }
                }
                finally { Marshal.ReleaseComObject(factory); }
            }
            catch (Exception ex) when (ex is COMException or ArgumentException or InvalidCastException or ExternalException)
            {
                Diag.Warn("Couldn't get a file's thumbnail", ex);
            }
        }
        return null;
    }

    // A 32bpp thumbnail carries alpha, but GDI+ hands an HBITMAP back as 32bpp RGB, dropping the
    // alpha. So the bits are read again as premultiplied ARGB, and that copy is only kept when some
    // pixel has a non-zero alpha; otherwise the bitmap carried no alpha and would come back fully
    // transparent.
    private static Bitmap WithAlpha(IntPtr hbitmap)
    {
        using var gdi = Image.FromHbitmap(hbitmap);
        if (Image.GetPixelFormatSize(gdi.PixelFormat) < 32) return new Bitmap(gdi);   // no alpha to fix
        var rect = new Rectangle(0, 0, gdi.Width, gdi.Height);
        var bd = gdi.LockBits(rect, ImageLockMode.ReadOnly, gdi.PixelFormat);
        Bitmap copy;
        try
        {
            // Wraps the locked bits without copying, reading the same memory as premultiplied
            // ARGB.
            using var pre = new Bitmap(bd.Width, bd.Height, bd.Stride, PixelFormat.Format32bppPArgb, bd.Scan0);
            copy = new Bitmap(pre);   // a copy: the gdi bitmap this wraps is about to be freed
            if (HasAlpha(copy)) return copy;
        }
        finally { gdi.UnlockBits(bd); }
        return Swap(copy, new Bitmap(gdi));   // no alpha: the untouched original
    }

    private static Bitmap Swap(Bitmap drop, Bitmap keep) { drop.Dispose(); return keep; }

    // Sampled rather than read end to end: one pixel with any alpha settles it.
    private static bool HasAlpha(Bitmap b)
    {
        // Steps through about 16 rows and columns. For a 96-pixel image the step is 6, which
        // checks 256 pixels; below 16 pixels the step is 1 and every pixel is read.
        for (int y = 0; y < b.Height; y += Math.Max(1, b.Height / 16))
            for (int x = 0; x < b.Width; x += Math.Max(1, b.Width / 16))
                if (b.GetPixel(x, y).A != 0) return true;
        return false;
    }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [PreserveSig]
        int GetImage(SIZE size, int flags, out IntPtr phbm);
    }

    /// <summary>
    /// Laid out as two ints, matching the Win32 SIZE passed by value to GetImage.
    /// </summary>
    private struct SIZE { public int cx; public int cy; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName([MarshalAs(UnmanagedType.LPWStr)] string path, IntPtr bindContext,
        ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory factory);

    /// <summary>
    /// Frees the HBITMAP that GetImage returned, which the caller owns.
    /// </summary>
    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);
}
