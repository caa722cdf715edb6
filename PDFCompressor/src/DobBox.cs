/*
 * Adds date-of-birth auto-formatting to a text box, rewriting it through DateOfBirth.Mask only
 * while the text grows with the caret at its end.
 */
namespace PDFCompressor;

using ZensaVik.Core;

/// <summary>DOB autoformat behaviour (DD/MM/YYYY typing) applied to a textbox. The date logic itself is shared in ZensaVik.Core.</summary>
static class DobBox
{
    public static void Mask(TextBox box)
    {
        var last = box.TextLength;
        box.TextChanged += (s, e) =>
        {
            var grew = box.TextLength > last;
            last = box.TextLength;
            if (!grew || box.SelectionStart != box.TextLength) return;   // only formats mid-typing, at the end
            var t = DateOfBirth.Mask(box.Text);
            if (t == box.Text) return;
            // Recording the new length first means the TextChanged raised below sees no growth and
            // returns.
            last = t.Length;
            box.Text = t; box.SelectionStart = t.Length;   // change-guard stops this recursing
        };
    }
}
