/*
 * A small PDF writer for the receipts, consent records and notes. It lays content out top to
 * bottom on A4 pages in call order, starting a new page when the next line, table row, box row or
 * callout no longer fits, and wraps text with the widths of the standard Helvetica and Courier
 * fonts (WinAnsi encoding, nothing embedded). Save adds each page's footer once the page count is
 * known, with links over any FooterLinks text it holds, and writes the file: the same content and
 * created time give the same bytes.
 */
using System.Globalization;
using System.Text;

namespace ZensaVik.Core;

/// <summary>Writes a plain A4 PDF of titles, headings, fields, paragraphs, tables, callouts and
/// boxes, with a footer on every page.</summary>
public sealed class PdfWriter
{
    /// <summary>The width between the left and right margins, in points.</summary>
    public const double ContentWidth = 495;

    private const double PageWidth = 595.28, PageHeight = 841.89, Left = 50, Top = PageHeight - 50, Bottom = 64;
    private const double Lead = 1.3, Pad = 4, Gap = 8;
    private const string Black = "0 0 0", Navy = "0.03 0.11 0.21", Blue = "0.02 0.39 0.84", Slate = "0.28 0.34 0.42", Rule = "0.8 0.82 0.85";

    // Helvetica and Helvetica-Bold advance widths (per 1000 em) for ' ' to '~' in WinAnsi.
    private static readonly int[] Regular = Widths(
        "278 278 355 556 556 889 667 191 333 333 389 584 278 333 278 278 556 556 556 556 556 556 556 556 556 556 278 278 584 584 584 556 " +
        "1015 667 667 722 722 667 611 778 722 278 500 667 556 833 722 778 667 778 722 667 611 722 667 944 667 667 611 278 278 278 469 556 " +
        "333 556 556 500 556 556 278 556 556 222 222 500 222 833 556 556 556 556 333 500 278 556 500 722 500 500 500 334 260 334 584");
    private static readonly int[] Bold = Widths(
        "278 333 474 556 556 889 722 238 333 333 389 584 278 333 278 278 556 556 556 556 556 556 556 556 556 556 333 333 584 584 584 611 " +
        "975 722 722 722 722 667 611 778 722 278 556 722 611 833 722 778 667 778 722 667 611 722 667 944 667 667 611 333 278 333 584 556 " +
        "333 556 611 556 611 556 333 611 611 278 278 556 278 889 611 611 611 611 389 556 333 611 556 778 556 556 500 389 280 389 584");

    private static readonly Encoding WinAnsi = Encoding.GetEncoding(1252);

    private readonly List<Page> pages = [];
    private Page page = null!;
    private double y;

    /// <summary>Links put over their text wherever it appears in a page footer.</summary>
    public IReadOnlyList<(string Text, string Uri)> FooterLinks { get; init; } = [];

    public PdfWriter() => NewPage();

    /// <summary>A table column: its header, width in points, and the font and size of its cells.</summary>
    public sealed record Column(string Header, double Width, PdfFont Font = PdfFont.Regular, double Size = 8.5);

    /// <summary>A titled, bordered box of parts; boxes passed together stand side by side.</summary>
    public sealed record Box(string Title, IEnumerable<BoxPart> Parts, double LabelWidth = 80);

    /// <summary>One item inside a box.</summary>
    public abstract record BoxPart;

    /// <summary>A label with its value beside it.</summary>
    public sealed record BoxRow(string Label, string Value, PdfFont Font, double Size) : BoxPart;

    /// <summary>A small label with its value below it.</summary>
    public sealed record BoxField(string Label, string Value) : BoxPart;

    /// <summary>A line or paragraph of small text.</summary>
    public sealed record BoxNote(string Text) : BoxPart;

    /// <summary>A check box, ticked or not, with its text.</summary>
    public sealed record BoxTick(string Text, bool Ticked) : BoxPart;

    /// <summary>A drawn signature: pen strokes in a canvas of the given width and height, y downwards.</summary>
    public sealed record BoxStrokes(IReadOnlyList<IReadOnlyList<(double X, double Y)>> Strokes, double Width, double Height) : BoxPart;

    private sealed class Page
    {
        public readonly StringBuilder Ops = new();
        public readonly List<string> Links = [];
    }

    /// <summary>The document title, large and bold.</summary>
    public void Title(string text)
    {
        Lines(Wrap(text, PdfFont.Bold, 18, ContentWidth), PdfFont.Bold, 18, Left, Navy);
        y -= 4;
    }

    /// <summary>Empty space of <paramref name="points"/> points.</summary>
    public void Space(double points) => y -= points;

    /// <summary>A bold section heading, kept on the same page as the line after it.</summary>
    public void Heading(string text, double size = 13)
    {
        y -= 8;
        Need(size * Lead + 30);
        Lines(Wrap(text, PdfFont.Bold, size, ContentWidth), PdfFont.Bold, size, Left, Navy);
        y -= 2;
    }

    /// <summary>A bold label with its value beside it, each wrapped in its own column.</summary>
    public void Field(string label, string value, double labelWidth = 120, double size = 10)
    {
        var labels = Wrap(label, PdfFont.Bold, size, labelWidth - 6);
        var values = Wrap(value, PdfFont.Regular, size, ContentWidth - labelWidth);
        for (var i = 0; i < Math.Max(labels.Count, values.Count); i++)
        {
            Need(size * Lead);
            if (i < labels.Count) Text(Left, y - size, labels[i], PdfFont.Bold, size, Black);
            if (i < values.Count) Text(Left + labelWidth, y - size, values[i], PdfFont.Regular, size, Black);
            y -= size * Lead;
        }
        y -= 2;
    }

    /// <summary>Wrapped text, indented by <paramref name="indent"/>, with <paramref name="space"/>
    /// points after it.</summary>
    public void Paragraph(string text, PdfFont font = PdfFont.Regular, double size = 10, double indent = 0, double space = 6)
    {
        Lines(Wrap(text, font, size, ContentWidth - indent), font, size, Left + indent, Black);
        y -= space;
    }

    /// <summary>A table with a shaded header row; a row never splits across pages.</summary>
    public void Table(Column[] columns, IEnumerable<IReadOnlyList<string>> rows)
    {
        Row(columns, columns.Select(c => c.Header).ToList(), true);
        foreach (var row in rows) Row(columns, row, false);
        y -= 6;
    }

    private void Row(Column[] columns, IReadOnlyList<string> cells, bool header)
    {
        var cellLines = columns.Select((c, i) => Wrap(i < cells.Count ? cells[i] : "", header ? PdfFont.Bold : c.Font, c.Size, c.Width - 2 * Pad)).ToList();
        var height = columns.Select((c, i) => cellLines[i].Count * c.Size * Lead).Max() + 2 * Pad;
        var width = columns.Sum(c => c.Width);
        Need(height);
        if (header) page.Ops.Append($"0.93 0.94 0.96 rg {N(Left)} {N(y - height)} {N(width)} {N(height)} re f\n");
        var x = Left;
        for (var i = 0; i < columns.Length; i++)
        {
            var c = columns[i];
            for (var j = 0; j < cellLines[i].Count; j++)
                Text(x + Pad, y - Pad - c.Size - j * c.Size * Lead, cellLines[i][j], header ? PdfFont.Bold : c.Font, c.Size, Black);
            x += c.Width;
        }
        y -= height;
        page.Ops.Append($"{Rule} RG 0.5 w {N(Left)} {N(y)} m {N(Left + width)} {N(y)} l S\n");
    }

    /// <summary>The product name and <paramref name="tag"/>, a link at the right, then the title,
    /// the subtitle and a rule.</summary>
    public void BrandHeader(string tag, string title, string? subtitle, (string Text, string Uri)? link = null)
    {
        const string Brand = "ZensaVik ";
        Text(Left, y - 14, Ansi(Brand), PdfFont.Bold, 14, Navy);
        Text(Left + Width(Ansi(Brand), PdfFont.Bold, 14), y - 14, Ansi(tag), PdfFont.Regular, 14, Slate);
        if (link is { } l)
        {
            var w = Width(Ansi(l.Text), PdfFont.Regular, 9);
            Text(Left + ContentWidth - w, y - 13, Ansi(l.Text), PdfFont.Regular, 9, Blue);
            Link(page, Left + ContentWidth - w, y - 16, Left + ContentWidth, y - 4, l.Uri);
        }
        y -= 30;
        Title(title);
        if (subtitle != null) Lines(Wrap(subtitle, PdfFont.Regular, 10.5, ContentWidth), PdfFont.Regular, 10.5, Left, Slate);
        y -= 6;
        page.Ops.Append($"{Rule} RG 0.8 w {N(Left)} {N(y)} m {N(Left + ContentWidth)} {N(y)} l S\n");
        y -= 12;
    }

    /// <summary>Wrapped text in a filled, outlined panel; <paramref name="fill"/> and
    /// <paramref name="colour"/> are "r g b" values from 0 to 1, the colour used for border and text.</summary>
    public void Callout(string text, string fill, string colour, double size, bool bold)
    {
        var font = bold ? PdfFont.Bold : PdfFont.Regular;
        var lines = Wrap(text, font, size, ContentWidth - 24);
        var height = lines.Count * size * Lead + 20;
        Need(height);
        page.Ops.Append($"{fill} rg {colour} RG 0.8 w {N(Left)} {N(y - height)} {N(ContentWidth)} {N(height)} re B\n");
        for (var i = 0; i < lines.Count; i++)
            Text(Left + 12, y - 10 - size - i * size * Lead, lines[i], font, size, colour);
        y -= height + Gap;
    }

    /// <summary>Boxes side by side in equal widths, all as tall as the tallest.</summary>
    public void Boxes(params Box[] boxes)
    {
        var width = (ContentWidth - Gap * (boxes.Length - 1)) / boxes.Length;
        var height = boxes.Max(b => DrawBox(b, 0, 0, width, null));
        Need(height);
        for (var i = 0; i < boxes.Length; i++) DrawBox(boxes[i], Left + i * (width + Gap), y, width, height);
        y -= height + Gap;
    }

    /// <summary>Lays out one box from (x, top) and returns its height; it draws only when given the
    /// height to draw the border at.</summary>
    private double DrawBox(Box box, double x, double top, double width, double? height)
    {
        var draw = height != null;
        var inner = width - 2 * Pad - 4;
        var left = x + Pad + 2;
        var t = top - Pad - 2;
        void Put(List<string> lines, double at, PdfFont font, double size, string colour)
        {
            for (var i = 0; i < lines.Count && draw; i++) Text(at, t - size - i * size * Lead, lines[i], font, size, colour);
        }

        var title = Wrap(box.Title, PdfFont.Bold, 9.5, inner);
        Put(title, left, PdfFont.Bold, 9.5, Navy);
        t -= title.Count * 9.5 * Lead + 3;
        foreach (var part in box.Parts)
        {
            switch (part)
            {
                case BoxRow r:
                    var labels = Wrap(r.Label, PdfFont.Regular, r.Size, box.LabelWidth - 6);
                    var values = Wrap(r.Value, r.Font, r.Size, inner - box.LabelWidth);
                    Put(labels, left, PdfFont.Regular, r.Size, Slate);
                    Put(values, left + box.LabelWidth, r.Font, r.Size, Black);
                    t -= Math.Max(labels.Count, values.Count) * r.Size * Lead + 2;
                    break;
                case BoxField f:
                    var label = Wrap(f.Label, PdfFont.Regular, 7.5, inner);
                    Put(label, left, PdfFont.Regular, 7.5, Slate);
                    t -= label.Count * 7.5 * Lead;
                    var value = Wrap(f.Value, PdfFont.Regular, 9, inner);
                    Put(value, left, PdfFont.Regular, 9, Black);
                    t -= value.Count * 9 * Lead + 3;
                    break;
                case BoxNote n:
                    var note = Wrap(n.Text, PdfFont.Regular, 8.5, inner);
                    Put(note, left, PdfFont.Regular, 8.5, Black);
                    t -= note.Count * 8.5 * Lead + 3;
                    break;
                case BoxTick k:
                    var text = Wrap(k.Text, PdfFont.Regular, 8.5, inner - 14);
                    if (draw)
                    {
                        page.Ops.Append($"{Slate} RG 0.7 w {N(left)} {N(t - 9.5)} 8 8 re S\n");
                        if (k.Ticked) page.Ops.Append($"{Navy} RG 1.2 w {N(left + 1.5)} {N(t - 5.5)} m {N(left + 3.5)} {N(t - 8)} l {N(left + 7)} {N(t - 2.5)} l S\n");
                    }
                    Put(text, left + 14, PdfFont.Regular, 8.5, Black);
                    t -= text.Count * 8.5 * Lead + 3;
                    break;
                case BoxStrokes s when s.Width > 0 && s.Height > 0:
                    var scale = Math.Min(inner / s.Width, 50 / s.Height);
                    if (draw)
                    {
                        page.Ops.Append($"{Black} RG 1 w 1 J 1 j\n");
                        foreach (var stroke in s.Strokes.Where(p => p.Count > 0))
                        {
                            page.Ops.Append($"{N(left + stroke[0].X * scale)} {N(t - stroke[0].Y * scale)} m");
                            // A stroke of one point is a line to itself: a dot with the round cap.
                            foreach (var p in stroke.Count > 1 ? stroke.Skip(1) : stroke)
                                page.Ops.Append($" {N(left + p.X * scale)} {N(t - p.Y * scale)} l");
                            page.Ops.Append(" S\n");
                        }
                        page.Ops.Append("0 J 0 j\n");
                    }
                    t -= s.Height * scale + 4;
                    break;
            }
        }
        if (draw) page.Ops.Append($"{Rule} RG 0.8 w {N(x)} {N(top - height!.Value)} {N(width)} {N(height.Value)} re S\n");
        return top - t + Pad;
    }

    /// <summary>The finished file: each page gets the footer <paramref name="footer"/> gives for
    /// (page, pages), one line per "\n". <paramref name="created"/> is the Info creation date.</summary>
    public byte[] Save(string title, DateTime created, Func<int, int, string> footer)
    {
        var count = pages.Count;
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "",
            $"<< /Title <FEFF{string.Concat(Encoding.BigEndianUnicode.GetBytes(title).Select(b => b.ToString("X2")))}> /Producer (ZensaVik) /CreationDate (D:{created.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)}) >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>",
        };
        var kids = new List<int>();
        for (var i = 0; i < count; i++)
        {
            // The footer goes on a copy, so saving again gives the same file.
            var p = new Page();
            p.Ops.Append(pages[i].Ops);
            p.Links.AddRange(pages[i].Links);
            var lines = footer(i + 1, count).Split('\n');
            for (var j = 0; j < lines.Length; j++)
            {
                var line = Ansi(lines[j]);
                var x = Left + (ContentWidth - Width(line, PdfFont.Regular, 7.5)) / 2;
                var baseline = 24 + (lines.Length - 1 - j) * 10;
                Text(p, x, baseline, line, PdfFont.Regular, 7.5, Slate);
                foreach (var (text, uri) in FooterLinks)
                    if (lines[j].IndexOf(text, StringComparison.Ordinal) is var at and >= 0)
                    {
                        var x1 = x + Width(Ansi(lines[j].Substring(0, at)), PdfFont.Regular, 7.5);
                        Link(p, x1, baseline - 2, x1 + Width(Ansi(text), PdfFont.Regular, 7.5), baseline + 7, uri);
                    }
            }
            var pageNumber = objects.Count + 1;
            kids.Add(pageNumber);
            var annots = string.Join(" ", p.Links.Select((_, k) => $"{pageNumber + 2 + k} 0 R"));
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(PageWidth)} {N(PageHeight)}] " +
                        $"/Resources << /Font << /F1 4 0 R /F2 5 0 R /F3 6 0 R >> >> /Contents {pageNumber + 1} 0 R /Annots [{annots}] >>");
            objects.Add($"<< /Length {p.Ops.Length} >>\nstream\n{p.Ops}endstream");
            objects.AddRange(p.Links);
        }
        objects[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids.Select(k => k + " 0 R"))}] /Count {count} >>";

        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R /Info 3 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        // Every byte above is ASCII: text outside it is written as octal escapes.
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    private void NewPage()
    {
        pages.Add(page = new Page());
        y = Top;
    }

    /// <summary>Starts a new page unless <paramref name="height"/> points still fit on this one
    /// (or this page is still empty).</summary>
    private void Need(double height)
    {
        if (y - height < Bottom && y < Top) NewPage();
    }

    private void Lines(List<string> lines, PdfFont font, double size, double x, string colour)
    {
        foreach (var line in lines)
        {
            Need(size * Lead);
            Text(x, y - size, line, font, size, colour);
            y -= size * Lead;
        }
    }

    private void Text(double x, double baseline, string ansi, PdfFont font, double size, string colour)
        => Text(page, x, baseline, ansi, font, size, colour);

    private static void Text(Page p, double x, double baseline, string ansi, PdfFont font, double size, string colour)
    {
        if (ansi.Length == 0) return;
        var s = p.Ops.Append($"BT {colour} rg /F{(int)font + 1} {N(size)} Tf {N(x)} {N(baseline)} Td (");
        foreach (var c in ansi)
            if (c is '(' or ')' or '\\') s.Append('\\').Append(c);
            else if (c is < ' ' or > '~') s.Append('\\').Append(Convert.ToString((int)c, 8).PadLeft(3, '0'));
            else s.Append(c);
        s.Append(") Tj ET\n");
    }

    private static void Link(Page p, double x1, double y1, double x2, double y2, string uri)
        => p.Links.Add($"<< /Type /Annot /Subtype /Link /Rect [{N(x1)} {N(y1)} {N(x2)} {N(y2)}] /Border [0 0 0] " +
                       $"/A << /S /URI /URI ({uri.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")}) >> >>");

    /// <summary>Text split into lines no wider than <paramref name="width"/>: at each "\n", then
    /// between words, and inside a word too long for a line. Lines are in WinAnsi characters.</summary>
    private static List<string> Wrap(string text, PdfFont font, double size, double width)
    {
        var lines = new List<string>();
        foreach (var paragraph in Ansi(text).Split('\n'))
        {
            var line = "";
            foreach (var word in paragraph.Split(' '))
            {
                var longer = line.Length == 0 ? word : line + " " + word;
                if (Width(longer, font, size) <= width)
                {
                    line = longer;
                    continue;
                }
                if (line.Length > 0) lines.Add(line);
                line = word;
                while (line.Length > 1 && Width(line, font, size) > width)
                {
                    var fits = line.Length - 1;
                    while (fits > 1 && Width(line.Substring(0, fits), font, size) > width) fits--;
                    lines.Add(line.Substring(0, fits));
                    line = line.Substring(fits);
                }
            }
            lines.Add(line);
        }
        return lines;
    }

    /// <summary>The text in WinAnsi (code page 1252), one char per byte.</summary>
    private static string Ansi(string text) => new(WinAnsi.GetBytes(text).Select(b => (char)b).ToArray());

    private static double Width(string ansi, PdfFont font, double size)
        => font == PdfFont.Mono ? ansi.Length * 0.6 * size : ansi.Sum(c => CharWidth(c, font == PdfFont.Bold ? Bold : Regular)) * size / 1000;

    private static int CharWidth(char c, int[] widths) => c switch
    {
        >= ' ' and <= '~' => widths[c - ' '],
        '\u0085' or '\u0097' => 1000,
        '\u0091' or '\u0092' or '\u00b7' => 278,
        '\u0093' or '\u0094' => 500,
        '\u0095' => 350,
        _ => 556,
    };

    private static int[] Widths(string table) => table.Split(' ').Select(int.Parse).ToArray();

    private static string N(double d) => d.ToString("0.##", CultureInfo.InvariantCulture);
}
