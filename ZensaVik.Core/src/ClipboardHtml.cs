/*
 * Builds a letter's HTML with every picture inlined as a base64 data URI, and wraps an HTML
 * fragment in the Windows clipboard HTML header. That header holds byte offsets to the markup and
 * to the fragment.
 */
using System.Text;
using ZensaVik.Contracts;

namespace ZensaVik.Core;

/// <summary>
/// Copying a branded letter somewhere that pastes it whole, with its pictures.
/// </summary>
/// <remarks>
/// Windows clipboard HTML is a set of byte offsets into the block it puts around the
/// fragment, so the offsets have to be computed, not estimated.
/// </remarks>
public static class ClipboardHtml
{
    /// <summary>
    /// Every picture is labelled image/png, whatever its bytes are. PictureFor uses the letter's
    /// own image with a matching ContentId first, and falls back to EmailBrand.Picture.
    /// </summary>
    public static string EmailBody(BrandedEmail m) =>
        EmailBrand.BodyHtml(m, name => "data:image/png;base64,"
            + Convert.ToBase64String(PictureFor(m, name)));

    private static byte[] PictureFor(BrandedEmail m, string id) =>
        EmailBrand.ImagesFor(m).FirstOrDefault(i => i.ContentId == id)?.Data
        ?? EmailBrand.Picture(id);

    /// <summary>
    /// The payload of an HTML clipboard format: the fragment, wrapped in the markers
    /// Windows looks for, with offsets into the whole thing.
    /// </summary>
    public static string Format(string fragment)
    {
        // D10 pads every offset to ten digits, so the header is 105 characters whether it holds
        // zeros or real offsets.
        const string header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";

        // The header is a fixed length, so the offsets can be written once.
        var headerLength = string.Format(header, 0, 0, 0, 0).Length;
        var startHtml = headerLength;
        // Offsets are UTF-8 byte counts, not character counts. The header is ASCII, so its length
        // in characters equals its length in bytes. For the fragment "é" this gives StartHTML 105,
        // StartFragment 137, EndFragment 139 and EndHTML 171.
        var startFragment = startHtml + Encoding.UTF8.GetByteCount("<html><body><!--StartFragment-->");
        var endFragment = startFragment + Encoding.UTF8.GetByteCount(fragment);
        var endHtml = endFragment + Encoding.UTF8.GetByteCount("<!--EndFragment--></body></html>");

        // The appended strings must be exactly the ones counted above, or every offset after them
        // points to the wrong place.
        return string.Format(header, startHtml, endHtml, startFragment, endFragment)
            + "<html><body><!--StartFragment-->" + fragment + "<!--EndFragment--></body></html>";
    }
}
