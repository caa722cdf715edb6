/*
 * Paints owner-drawn Windows Forms controls: Tile and StartTile turn radio buttons and buttons
 * into rounded cards, YesNo keeps a three-state answer across two flat buttons, BigTick draws an
 * enlarged check box, and InfoTip shows wrapped help through one shared tooltip. Each painted
 * control sets UserPaint and keeps its visual state in fields that OnPaint reads back, so every
 * handler that changes that state calls Invalidate. Sizes scale with the control's font against a
 * 9.5-point base, and StartTile swaps to system colours when high contrast is on.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PDFCompressor;

/// <summary>A radio choice drawn as a rounded tile with an icon glyph and a label, either side by side
/// or stacked.</summary>
internal sealed class Tile : RadioButton
{
    /// <summary>
    /// When true, OnPaint stacks a larger glyph above a centred, wrapping label; when false the
    /// glyph sits at the left with the label beside it. The designer does not write this value into
    /// generated code, so it is set in code.
    /// </summary>
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public bool Vertical { get; set; }

    /// <summary>
    /// Drawn with the font from Look.Icons; an empty string leaves the glyph area blank.
    /// </summary>
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public string Glyph { get; set; } = "";

    /// <summary>
    /// Set by mouse enter, cleared by mouse leave; it only changes the fill while the tile is
    /// enabled and unchecked.
    /// </summary>
    private bool hover;

    public Tile()
    {
        // Radio grouping still applies: checking one tile unchecks its siblings in the same
        // container, and each sibling repaints through OnCheckedChanged.
        Appearance = Appearance.Button;
        // Keeps the size the layout gives instead of fitting the control to its text.
        AutoSize = false;
        Cursor = Cursors.Hand;
        // With these styles OnPaint draws every pixel and the background erase is skipped, so
        // hover repaints do not flicker.
        SetStyle(
            ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer,
            true);
    }

    /// <summary>
    /// OnPaint reads hover, Checked and Enabled directly, so each change must invalidate or the
    /// tile keeps its old look until something else repaints it.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnCheckedChanged(EventArgs e) { Invalidate(); base.OnCheckedChanged(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Clearing with the parent's colour makes the corners outside the rounded path blend with
        // the surroundings; White is used when there is no parent.
        g.Clear(Parent?.BackColor ?? Color.White);
        // Scale is 1 at 9.5 points; at 14.25 points it is 1.5, so the 8 px corner radius becomes
        // 12.
        float scale = Font.Size / 9.5f;

        // Inset by 1 and shrunk by 3 so the 2-px checked outline stays inside the client area; a
        // 200x60 tile gives (1, 1, 197, 57).
        Rectangle box = new Rectangle(1, 1, Width - 3, Height - 3);
        using (GraphicsPath path = Look.Rounded(box, (int)(8 * scale)))
        {
            // Checked wins over hover, and hover only counts while enabled, so a hovered disabled
            // tile stays white.
            using (SolidBrush fill = new SolidBrush(
                Checked ? Look.AccentTint : hover && Enabled ? Look.Soft : Color.White))
                g.FillPath(fill, path);
            using (Pen line = new Pen(Checked ? Look.Accent : Look.Line, Checked ? 2f : 1f))
                g.DrawPath(line, path);
        }

        // Disabled overrides checked, so a disabled checked tile uses the muted colour for both
        // label and glyph.
        Color ink = !Enabled ? Look.Muted : Checked ? Look.AccentInk : Look.Ink;
        Color art = !Enabled ? Look.Muted : Checked ? Look.Accent : Look.Slate;
        // The glyph is 1.8 times the font size when stacked and 1.4 times side by side; both fonts
        // are disposed when painting ends.
        using (Font icons = Look.Icons(Font.Size * (Vertical ? 1.8f : 1.4f)))
        using (Font label = new Font(Font, Checked ? FontStyle.Bold : FontStyle.Regular))
        {
            if (Vertical)
            {
                int iconSize = icons.Height;
                int textSize = label.Height;
                // Centres the glyph, a 6*scale gap and one label line; Height 100, icon 30, text
                // 17, scale 1 gives top = (100 - 30 - 17 - 6) / 2 = 23. The label box is two lines
                // tall, so a wrapped second line hangs below the centred block.
                int top = (Height - iconSize - textSize - (int)(6 * scale)) / 2;
                TextRenderer.DrawText(
                    g, Glyph, icons, new Rectangle(0, top, Width, iconSize), art,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(
                    g, Text, label, new Rectangle(4, top + iconSize + (int)(6 * scale), Width - 8, textSize * 2),
                    ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.Top | TextFormatFlags.NoPadding
                         | TextFormatFlags.WordBreak);
            }
            else
            {
                // The glyph column starts 10*scale from the left, is as wide as the icon font's
                // height and spans the full height so VerticalCenter centres it.
                Rectangle glyph = new Rectangle((int)(10 * scale), 0, icons.Height, Height);
                TextRenderer.DrawText(
                    g, Glyph, icons, glyph, art,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                // The label starts 8*scale after the glyph and its width leaves a 6*scale right
                // margin; at scale 1 with a 20 px glyph column it runs from 38 to Width - 6.
                TextRenderer.DrawText(
                    g, Text, label, new Rectangle(glyph.Right + (int)(8 * scale), 0, Width - glyph.Right - (int)(14 * scale), Height),
                    ink, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak
                         | TextFormatFlags.NoPadding);
            }
            // The focus rectangle sits 4 px inside the outline and is drawn only when keyboard
            // cues are shown.
            if (Focused && ShowFocusCues)
                ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(box, -4, -4));
        }
    }
}

/// <summary>A large button with a glyph in a circle, a title and a line describing the folder state.</summary>
internal sealed class StartTile : Button
{
    /// <summary>The selected folder's subtitle, in plain words — e.g. "173 files".</summary>
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public string Detail
    {
        get { return detail; }
        // Null becomes empty, so NeededHeight and OnPaint can read state.Length without a null
        // check.
        set { detail = value ?? ""; Changed(); }
    }

    /// <summary>A small status pill in the top corner, or null for none.</summary>
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public string Badge
    {
        get { return badge; }
        // Null means no pill; any other value, even empty, draws one, which is then a circle
        // because its width is at least its height.
        set { badge = value; Changed(); }
    }

    /// <summary>Why the folder cannot be used; when set, it replaces <see cref="Detail"/> and greys the
    /// tile.</summary>
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public string Unavailable
    {
        get { return unavailable; }
        // Any non-null value, even empty, greys the tile and suppresses the hover highlight; an
        // empty reason also hides the state line.
        set { unavailable = value; Changed(); }
    }

    /// <summary>Whether the tile is drawn as a single compact line instead of the full card.</summary>
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public bool Compact
    {
        get { return compact; }
        // Only repaints; the control's size is left to the caller, which can use CompactWidth or
        // NeededHeight.
        set { compact = value; Invalidate(); }
    }

    /// <summary>
    /// Setting the glyph does not invalidate, so it is shown from the next repaint.
    /// </summary>
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public string Glyph { get; set; } = "";

    private string detail = "";
    private string badge;
    private string unavailable;
    private bool hover;
    private bool compact;

    /// <summary>
    /// ResizeRedraw is needed because text centring and the pill position depend on the current
    /// width and height.
    /// </summary>
    public StartTile()
    {
        Cursor = Cursors.Hand;
        SetStyle(
            ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw,
            true);
    }

    /// <summary>The tile's name without the mnemonic ampersand — "&amp;Documents" → "Documents".</summary>
    public string Title { get { return Text.Replace("&&", "\0").Replace("&", "").Replace("\0", "&"); } }

    /// <summary>
    /// Called by every text-bearing setter and by OnTextChanged so the screen-reader name and
    /// description track what is drawn. Detail "12 files" with badge "3" gives "12 files. 3
    /// waiting"; with Unavailable "Missing" it gives "Unavailable: Missing. 3 waiting".
    /// </summary>
    private void Changed()
    {
        AccessibleName = Title;
        AccessibleDescription = (unavailable != null ? "Unavailable: " + unavailable : detail)
            + (badge != null ? ". " + badge + " waiting" : "");
        Invalidate();
    }

    /// <summary>The height the tile's own text needs at <paramref name="width"/> — the title line above
    /// the folder state — so a wider tile carries its text on fewer lines, and the card grid can size the
    /// row to suit.</summary>
    public int NeededHeight(int width)
    {
        // Repeats OnPaint's full-card arithmetic so the measured height matches what will be
        // drawn.
        float scale = Font.Size / 9.5f;
        int pad = (int)(18 * scale);
        int glyph = (int)(52 * scale);
        // At scale 1 and width 400: pad 18, circle 52, text width 400 - (18 + 52 + 16) - 18 = 296.
        // The floor of 1 keeps measuring valid when the tile is narrower than its margins.
        int textWidth = Math.Max(1, width - (pad + glyph + (int)(16 * scale)) - pad);
        using (Font title = new Font(Font.FontFamily, Font.Size * 1.35f, FontStyle.Bold))
        {
            string state = unavailable ?? detail;
            int titleHeight = TextRenderer.MeasureText(
                Text, title, new Size(textWidth, 0),
                TextFormatFlags.WordBreak | TextFormatFlags.HidePrefix).Height;
            int stateHeight = state.Length == 0
                ? 0 : TextRenderer.MeasureText(
                    state, Font, new Size(textWidth, 0),
                    TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
            int gap = stateHeight > 0 ? (int)(4 * scale) : 0;
            // The pad covers the pad/2 that OnPaint keeps above the text and as much below it.
            // Title 25, gap 4, state 15 at scale 1 gives 25 + 4 + 15 + 18 + 2 = 64, so the
            // circle's 52 + 18 = 70 wins.
            return Math.Max(glyph + pad, titleHeight + gap + stateHeight + pad + 2);
        }
    }

    /// <summary>
    /// A text change alters Title, so the accessible name is refreshed here.
    /// </summary>
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Changed(); }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// Focus changes the outline width and the focus rectangle, so both focus events repaint.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    /// <summary>Paints the card directly: with the UserPaint style set, the framework does not draw the
    /// button's image or text itself, so the glyph, title, folder state and badge are all drawn here.</summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // All colours are chosen once here; in high contrast every colour comes from SystemColors,
        // and hover there fills with Highlight.
        bool hc = SystemInformation.HighContrast;
        bool off = unavailable != null;
        // An unavailable tile never shows the hover highlight.
        bool lit = hover && !off;
        Color host = hc ? SystemColors.Window : (Parent?.BackColor ?? Color.White);
        Color fill = hc ? (lit ? SystemColors.Highlight : SystemColors.Window)
            : off ? Look.Soft : lit ? Look.AccentTint : Color.White;
        Color ink = hc ? (lit ? SystemColors.HighlightText
            : off ? SystemColors.GrayText : SystemColors.WindowText)
            : off ? Look.Muted : Look.Navy;
        Color subtle = hc ? ink : Look.Slate;
        Color art = hc ? ink : off ? Look.Muted : Look.Accent;
        Color edge = hc ? SystemColors.WindowText : Focused || lit ? Look.Accent : Look.Line;
        // Clears the whole client area so the corners outside the rounded card show the host
        // colour.
        g.Clear(host);

        float scale = Font.Size / 9.5f;

        // Compact mode reuses these colours and skips all of the full-card drawing below.
        if (compact)
        {
            PaintCompact(g, scale, fill, ink, art, edge, hc, off, lit);
            return;
        }

        int pad = (int)(18 * scale);
        Rectangle box = new Rectangle(1, 1, Width - 3, Height - 3);
        using (GraphicsPath path = Look.Rounded(box, (int)(12 * scale)))
        {
            using (SolidBrush fillBrush = new SolidBrush(fill))
                g.FillPath(fillBrush, path);
            // Outline width is 3*scale when focused, 2 when hovered or in high contrast, else 1.
            using (Pen outline = new Pen(edge, Focused ? 3 * scale : (lit || hc ? 2f : 1f)))
                g.DrawPath(outline, path);
        }

        int diameter = (int)(52 * scale);
        // The circle sits pad from the left and is centred vertically; in high contrast only a
        // ring in the ink colour is drawn, with no fill.
        Rectangle circle = new Rectangle(pad, (Height - diameter) / 2, diameter, diameter);
        if (!hc)
            using (SolidBrush fillBrush = new SolidBrush(off ? Color.FromArgb(234, 238, 243)
                : (lit ? Color.White : Look.AccentTint)))
                g.FillEllipse(fillBrush, circle);
        else
            using (Pen outline = new Pen(ink, 1.5f))
                g.DrawEllipse(outline, circle);
        using (Font icons = Look.Icons(Font.Size * 2.2f))
            TextRenderer.DrawText(
                g, Glyph, icons, circle, art,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        // Same text column as NeededHeight: 16*scale after the circle, ending pad before the right
        // edge.
        int textLeft = circle.Right + (int)(16 * scale);
        int textWidth = Width - textLeft - pad;
        using (Font title = new Font(Font.FontFamily, Font.Size * 1.35f, FontStyle.Bold))
        {
            string state = unavailable ?? detail;
            // The ampersand's underline shows only when keyboard cues are on; otherwise the prefix
            // is hidden rather than drawn literally.
            TextFormatFlags mnemonic = ShowKeyboardCues ? TextFormatFlags.Default : TextFormatFlags.HidePrefix;
            const TextFormatFlags wrap = TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
            // The state line never treats an ampersand as a mnemonic and ends in an ellipsis when
            // cut short.
            const TextFormatFlags wrapEllipsis = wrap | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;

            // Measure both lines, then put the pair in the middle of the tile, whatever its current height.
            int titleHeight = TextRenderer.MeasureText(g, Text, title, new Size(textWidth, 0),
                TextFormatFlags.WordBreak | mnemonic).Height;
            int stateHeight = state.Length == 0 ? 0
                : TextRenderer.MeasureText(g, state, Font, new Size(textWidth, 0),
                    TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
            int gap = stateHeight > 0 ? (int)(4 * scale) : 0;
            // The floor of pad/2 starts a too-tall text block at the top and lets it run down;
            // Height 70 with title 25, gap 4 and state 15 gives (70 - 44) / 2 = 13, above the
            // floor of 9.
            int top = Math.Max(pad / 2, (Height - titleHeight - gap - stateHeight) / 2);

            TextRenderer.DrawText(
                g, Text, title, new Rectangle(textLeft, top, textWidth, titleHeight), ink,
                wrap | TextFormatFlags.Top | mnemonic);
            // The state box is cut to the height left in the tile, so the ellipsis appears instead
            // of text drawn past the edge.
            if (stateHeight > 0)
                TextRenderer.DrawText(
                    g, state, Font, new Rectangle(textLeft, top + titleHeight + gap, textWidth, Math.Min(
                        stateHeight, Height - top - titleHeight - gap)),
                    subtle, wrapEllipsis | TextFormatFlags.Top);
        }

        if (badge != null)
        {
            using Font small = new Font(Font.FontFamily, Font.Size * 0.95f, FontStyle.Bold);
            // The pill is the small font's height plus 6*scale tall and at least as wide as tall,
            // so one-character badges are round; it sits pad/2 + 2 in from the top-right corner.
            Size badgeText = TextRenderer.MeasureText(g, badge, small);
            int height = small.Height + (int)(6 * scale);
            int width = Math.Max(height, badgeText.Width + (int)(10 * scale));
            Rectangle pill = new Rectangle(Width - pad / 2 - width - 2, pad / 2 + 2, width, height);
            using (GraphicsPath path = Look.Rounded(pill, height / 2))
            using (SolidBrush fillBrush = new SolidBrush(hc ? SystemColors.Highlight : Look.Accent))
                g.FillPath(fillBrush, path);
            TextRenderer.DrawText(
                g, badge, small, pill, hc ? SystemColors.HighlightText : Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        // The focus rectangle sits 6*scale inside the card outline.
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(box, -(int)(6 * scale), -(int)(6 * scale)));
    }

    /// <summary>The width the button needs when shown compact: a circle, then the title with
    /// any pill, all in one line.</summary>
    public int CompactWidth()
    {
        // Sums the same parts PaintCompact lays out: 10 left pad, 30 circle, 10 gap, title, pill
        // and 10 right pad, all scaled. The pill allows its text plus 16*scale, covering the
        // 10*scale pill margin and 6*scale gap. At scale 1 with an 80 px title and no badge the
        // width is 140.
        float scale = Font.Size / 9.5f;
        using Font title = new Font(Font.FontFamily, Font.Size * 1.05f, FontStyle.Bold);
        using Font small = new Font(Font.FontFamily, Font.Size * 0.9f, FontStyle.Bold);
        int pill = badge == null ? 0 : TextRenderer.MeasureText(badge, small).Width + (int)(16 * scale);
        return (int)(10 * scale) + (int)(30 * scale) + (int)(10 * scale)
            + TextRenderer.MeasureText(Text, title, Size.Empty, TextFormatFlags.HidePrefix).Width + pill
            + (int)(10 * scale);
    }

    /// <summary>
    /// Draws the one-line form: a thinner outline, a smaller circle, and the pill placed on the
    /// right before the title takes what width is left.
    /// </summary>
    private void PaintCompact(
        Graphics g, float scale, Color fill, Color ink, Color art, Color edge, bool hc, bool off, bool lit)
    {
        Rectangle box = new Rectangle(1, 1, Width - 3, Height - 3);
        // At rest outside high contrast the compact outline uses its own fixed colour instead of
        // the passed edge.
        if (!hc && !(Focused || lit))
            edge = Color.FromArgb(178, 191, 208);
        using (GraphicsPath path = Look.Rounded(box, (int)(8 * scale)))
        {
            using (SolidBrush fillBrush = new SolidBrush(fill))
                g.FillPath(fillBrush, path);
            using (Pen outline = new Pen(edge, Focused ? 2 * scale : (lit || hc ? 1.5f : 1f)))
                g.DrawPath(outline, path);
        }

        int pad = (int)(10 * scale);
        // The circle is capped at 30*scale and at Height - 10*scale so it fits short rows; Height
        // 32 at scale 1 gives min(22, 30) = 22.
        int diameter = Math.Min(Height - (int)(10 * scale), (int)(30 * scale));
        Rectangle circle = new Rectangle(pad, (Height - diameter) / 2, diameter, diameter);
        // In high contrast no circle is drawn at all, only the glyph.
        if (!hc)
            using (SolidBrush fillBrush = new SolidBrush(off ? Color.FromArgb(234, 238, 243)
                : (lit ? Color.White : Color.FromArgb(218, 232, 253))))
                g.FillEllipse(fillBrush, circle);
        using (Font icons = Look.Icons(Font.Size * 1.25f))
            TextRenderer.DrawText(
                g, Glyph, icons, circle, art,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        // The title's right limit starts at the right pad; a badge is placed first and pulls that
        // limit back to 6*scale before the pill.
        int right = Width - pad;
        if (badge != null)
        {
            using Font small = new Font(Font.FontFamily, Font.Size * 0.9f, FontStyle.Bold);
            Size text = TextRenderer.MeasureText(g, badge, small);
            int height = small.Height + (int)(4 * scale);
            int width = Math.Max(height, text.Width + (int)(10 * scale));
            Rectangle pill = new Rectangle(right - width, (Height - height) / 2, width, height);
            using (GraphicsPath path = Look.Rounded(pill, height / 2))
            using (SolidBrush fillBrush = new SolidBrush(hc ? SystemColors.Highlight : Look.Accent))
                g.FillPath(fillBrush, path);
            TextRenderer.DrawText(
                g, badge, small, pill, hc ? SystemColors.HighlightText : Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            right = pill.Left - (int)(6 * scale);
        }

        int labelLeft = circle.Right + (int)(10 * scale);
        using Font title = new Font(Font.FontFamily, Font.Size * 1.05f, FontStyle.Bold);
        TextFormatFlags mnemonic = ShowKeyboardCues ? TextFormatFlags.Default : TextFormatFlags.HidePrefix;
        // The title stays on one line and ends in an ellipsis when it does not fit; its width is
        // floored at 1.
        TextRenderer.DrawText(
            g, Text, title, new Rectangle(labelLeft, 0, Math.Max(1, right - labelLeft), Height), ink,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding
            | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | mnemonic);

        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(box, -(int)(4 * scale), -(int)(4 * scale)));
    }
}

/// <summary>A compact "Yes  No" pair: the answer to one question. Click a side and the choice stays.</summary>
internal sealed class YesNo : UserControl
{
    /// <summary>
    /// Null until the first click; only Set assigns it, so once answered it can switch sides but
    /// cannot return to null.
    /// </summary>
    public bool? Value { get; private set; }
    /// <summary>
    /// Raised after Value and the colours update, on every click, including a click on the side
    /// already chosen.
    /// </summary>
    public event Action Changed;

    private readonly Button yes = new Button();
    private readonly Button no = new Button();

    public YesNo(string question, string noText = "No")
    {
        // Fixed pixel sizes: two 75-wide halves in a 150x32 control, not scaled with the font.
        Size = new Size(150, 32);
        AccessibleName = question;
        // Both halves get identical setup apart from their text and left offset.
        foreach ((Button button, string text, int left) in new[] { (yes, "Yes", 0), (no, noText, 75) })
        {
            button.Text = text;
            button.SetBounds(left, 0, 75, 32);
            button.FlatStyle = FlatStyle.Flat;
            button.Cursor = Cursors.Hand;
            button.FlatAppearance.BorderColor = Look.Line;
            // The accessible name joins the question and the answer so each button is announced
            // with its question.
            button.AccessibleName = question + " " + text;
            Controls.Add(button);
        }
        yes.Click += (s, e) => Set(true);
        no.Click += (s, e) => Set(false);
        // With Value null at this point, both halves start white with ink text.
        Restyle();
    }

    private void Set(bool value)
    {
        Value = value;
        Restyle();
        Changed?.Invoke();
    }

    private void Restyle()
    {
        // Only the chosen side is filled: Good behind Yes, Warn behind No, with white text.
        yes.BackColor = Value == true ? Look.Good : Color.White;
        yes.ForeColor = Value == true ? Color.White : Look.Ink;
        no.BackColor = Value == false ? Look.Warn : Color.White;
        no.ForeColor = Value == false ? Color.White : Look.Ink;
    }
}

/// <summary>The plain check-box, rendered by hand at a bigger size: the framework's own
/// small box is hard to read. The look is ours — the framework still hit-tests, takes Tab,
/// and speaks to screen readers.</summary>
internal sealed class BigTick : CheckBox
{
    public BigTick()
    {
        SetStyle(
            ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw,
            true);
        AutoSize = false;
        Cursor = Cursors.Hand;
        // Assigning the font here runs OnFontChanged, but fitted is still false so the size is not
        // changed.
        Font = new Font("Segoe UI", 10.5f);
    }

    /// <summary>
    /// The square's side is 1.15 times the font's line height, at least 16; a line height of 19
    /// gives round(21.85) = 22.
    /// </summary>
    private int Box => Math.Max(16, (int)Math.Round(Font.Height * 1.15));

    /// <summary>
    /// Width is the box, half a box gap, the text, another half box and 8; height is the box plus
    /// 6. A 22 box with 100 px text gives 152 by 28. The proposed size is ignored.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize)
    {
        return new Size(
            Box + Box / 2 + TextRenderer.MeasureText(Text, Font).Width + Box / 2 + 8, Box + 6);
    }

    /// <summary>
    /// Set by FitToText and never cleared, so every later font change refits the control.
    /// </summary>
    private bool fitted;

    /// <summary>Size the control to its own text, as the framework's AutoSize would, and keep it
    /// fitted when the font changes.</summary>
    public void FitToText()
    {
        // Set before resizing so later font changes keep the control fitted.
        fitted = true;
        Size = GetPreferredSize(Size.Empty);
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        if (fitted)
            Size = GetPreferredSize(Size.Empty); // a fitted tick grows with its own type
    }

    /// <summary>
    /// A text change only repaints; a fitted tick keeps its width until FitToText is called again.
    /// </summary>
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        Cursor = Enabled ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Falls back to the control's own BackColor when it has no parent.
        g.Clear(Parent?.BackColor ?? BackColor);

        int box = Box;
        int top = (Height - box) / 2;
        // The square is box - 2 wide at x = 1 and centred vertically.
        Rectangle square = new Rectangle(1, top, box - 2, box - 2);
        // A checked but disabled box keeps the soft fill and shows a muted tick instead of the
        // green fill.
        bool filled = Checked && Enabled;
        Color ring = !Enabled ? Look.Muted : Checked ? Look.Good : Look.Slate;
        // The corner radius is a sixth of the box, at least 3; the outline width is a twelfth, at
        // least 1.5.
        using (GraphicsPath path = Look.Rounded(square, Math.Max(3, box / 6)))
        {
            using (SolidBrush fill = new SolidBrush(
                !Enabled ? Look.Soft : filled ? Look.Good : Color.White))
                g.FillPath(fill, path);
            using (Pen outline = new Pen(ring, Math.Max(1.5f, box / 12f)))
                g.DrawPath(outline, path);
        }

        // The picked state is a checkmark glyph from the icon font.
        if (Checked)
            using (Font icons = Look.Icons(box * 0.42f))
                TextRenderer.DrawText(
                    g, "\uE73E", icons, square, Enabled ? Color.White : Look.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        // The label starts one and a half boxes in, the same offset GetPreferredSize allows.
        Rectangle label = new Rectangle(box + box / 2, 0, Width - box - box / 2, Height);
        TextRenderer.DrawText(
            g, Text, Font, label, Enabled ? (ForeColor.IsEmpty ? Look.Ink : ForeColor) : Look.Muted,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis
            | TextFormatFlags.NoPrefix);

        // The focus rectangle surrounds only the text, capped at the label area's width.
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(
                g, new Rectangle(box + box / 2 - 2, 1, Math.Min(Width - box - box / 2,
                    TextRenderer.MeasureText(Text, Font).Width + 4), Height - 2));
    }
}

/// <summary>An information glyph: hover or click it to see its explanation as a tooltip.</summary>
internal sealed class InfoTip : Label
{
    /// <summary>
    /// The text is the help shown in the tooltip; the name is what screen readers announce.
    /// </summary>
    public InfoTip(string text, string name)
    {
        Text = "\uE946";      // the info glyph
        Font = Look.Icons(11f);
        ForeColor = Look.Slate;
        AutoSize = true;
        Cursor = Cursors.Help;
        AccessibleName = name;
        AccessibleRole = AccessibleRole.HelpBalloon;
        SetTip(text);
        // Clicking shows the tip to the right of the glyph for 15 seconds, independent of the
        // hover delays.
        Click += (s, e) =>
        {
            Tips.Show(tip, this, Width + 4, 0, 15000);
        };
    }

    public void SetTip(string text)
    {
        // The tooltip gets text wrapped by Look.Wrap at 60, while screen readers get the unwrapped
        // text; null becomes empty for the tooltip only.
        tip = Look.Wrap(text ?? "", 60);
        Tips.SetToolTip(this, tip);
        AccessibleDescription = text;
    }

    /// <summary>
    /// The wrapped tip text, kept so the click handler shows exactly what hover shows.
    /// </summary>
    private string tip = "";
    /// <summary>
    /// One static tooltip serves every InfoTip: it appears 150 ms after hover, stays up to 30 s and
    /// reshows after 100 ms.
    /// </summary>
    private static readonly ToolTip Tips = new ToolTip { AutoPopDelay = 30000, InitialDelay = 150, ReshowDelay = 100 };
}
