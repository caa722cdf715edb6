/*
 * The painted building blocks the windows are made of, drawn the way ModeBar, CardList and
 * ToggleCard draw: every size is scaled by the font size over 9.5pt, the corners take the parent's
 * colour so the rounded shapes blend in, and high contrast falls back to system colours.
 * PillButton is a round-ended button whose fill and ink are its BackColor and ForeColor, so a
 * caller can recolour it as it would a flat button; Primary sets the accent fill. PillLabel paints
 * one status pill. Card is a rounded panel other controls sit in, and InfoCard is a card with a
 * glyph, a title, a line and an optional button. NoticeBox shows one update notice with its
 * button in the main window's footer. StepBar draws the send steps in the navy header; LightSteps
 * is the same row on a white dialog. WindowHeading is a dialog's glyph, title and line.
 * EditionBadge and LogoBox are the header's edition pill and logo.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using ZensaVik.Core.Updates;

namespace PDFCompressor;

/// <summary>
/// A round-ended button: white with a grey outline, or filled with the accent when
/// <see cref="Primary"/>, with an optional icon glyph before its text.
/// </summary>
internal sealed class PillButton : Button
{
    private readonly string glyph;
    private bool primary;
    private bool hover;

    public PillButton(string text = "", bool primary = false, string glyph = "")
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
        Text = text;
        this.glyph = glyph ?? "";
        Cursor = Cursors.Hand;
        Primary = primary;
    }

    /// <summary>34 pixels tall, the height the windows lay their buttons out at.</summary>
    protected override Size DefaultSize => new(90, 34);

    /// <summary>
    /// The main action: a filled accent button with bold text. Setting it sets BackColor and
    /// ForeColor, which the button paints with, so a later colour set by the caller wins.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Primary
    {
        get => primary;
        set
        {
            primary = value;
            BackColor = value ? Look.Accent : Color.White;
            ForeColor = value ? Color.White : Look.Navy;
            Invalidate();
        }
    }

    /// <summary>Widens (or narrows) the button to its text and glyph, but never below <paramref name="min"/>.</summary>
    public void FitWidth(int min) => Width = Math.Max(min, GetPreferredSize(Size.Empty).Width);

    public override Size GetPreferredSize(Size proposedSize)
    {
        float s = Font.Size / 9.5f;
        using Font label = TextFont();
        int width = TextRenderer.MeasureText(Text, label, Size.Empty, TextFormatFlags.SingleLine).Width + (int)(32 * s);
        if (glyph.Length > 0)
            using (Font icons = Look.Icons(Font.Size * 1.1f))
                width += TextRenderer.MeasureText(glyph, icons, Size.Empty, TextFormatFlags.NoPadding).Width + (int)(6 * s);
        return new Size(width, Math.Max(label.Height + (int)(12 * s), MinimumSize.Height));
    }

    /// <summary>The text's font: the button's own, made bold for a primary button.</summary>
    private Font TextFont() => new(Font, primary ? Font.Style | FontStyle.Bold : Font.Style);

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Color.White);
        bool hc = SystemInformation.HighContrast;
        float s = Font.Size / 9.5f;
        // A white button is outlined; any other colour is a filled button, darkened on hover.
        bool filled = BackColor.ToArgb() != Color.White.ToArgb();
        bool lit = hover && Enabled;
        Color fill = hc ? (lit ? SystemColors.Highlight : SystemColors.ButtonFace)
            : filled ? (!Enabled ? Color.FromArgb(200, 208, 218) : lit ? Color.FromArgb(BackColor.R * 4 / 5, BackColor.G * 4 / 5, BackColor.B * 4 / 5) : BackColor)
            : !Enabled ? Look.Soft : lit ? Look.AccentTint : Color.White;
        Color edge = hc ? SystemColors.WindowText : filled ? fill : lit || Focused ? Look.Accent : Color.FromArgb(200, 208, 218);
        Color ink = hc ? (lit ? SystemColors.HighlightText : Enabled ? SystemColors.ControlText : SystemColors.GrayText)
            : !Enabled && !filled ? Look.Muted : ForeColor;

        Rectangle box = new(0, 0, Width - 1, Height - 1);
        using (GraphicsPath path = Look.Rounded(box, box.Height / 2))
        using (var brush = new SolidBrush(fill))
        using (var pen = new Pen(edge))
        {
            g.FillPath(brush, path);
            g.DrawPath(pen, path);
        }

        // The glyph and the text are centred together as one run.
        TextFormatFlags cues = ShowKeyboardCues ? TextFormatFlags.Default : TextFormatFlags.HidePrefix;
        using Font label = TextFont();
        Size text = TextRenderer.MeasureText(g, Text, label, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        int x = (Width - text.Width) / 2;
        if (glyph.Length > 0)
        {
            using Font icons = Look.Icons(Font.Size * 1.1f);
            int icon = TextRenderer.MeasureText(g, glyph, icons, Size.Empty, TextFormatFlags.NoPadding).Width;
            int gap = (int)(6 * s);
            x = (Width - text.Width - icon - gap) / 2;
            TextRenderer.DrawText(g, glyph, icons, new Rectangle(x, 0, icon, Height), ink,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
            x += icon + gap;
        }
        TextRenderer.DrawText(g, Text, label, new Rectangle(x, 0, Math.Max(1, Width - x), Height), ink,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | cues);

        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(box, -(int)(4 * s), -(int)(4 * s)));
    }
}

/// <summary>A status pill on its own, such as "Matches" in green, in the colours of its tone.</summary>
internal sealed class PillLabel : Control
{
    private Tone tone;

    public PillLabel(string text, Tone tone)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        SetStyle(ControlStyles.Selectable, false);
        AccessibleRole = AccessibleRole.StaticText;
        this.tone = tone;
        Text = text;
    }

    /// <summary>The pill's colours.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Tone Tone { get => tone; set { tone = value; Invalidate(); } }

    private Font Chip() => new(Font.FontFamily, Font.Size * 0.9f, FontStyle.Bold);

    public override Size GetPreferredSize(Size proposedSize)
    {
        float s = Font.Size / 9.5f;
        using Font chip = Chip();
        return new Size(TextRenderer.MeasureText(Text, chip, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width
            + (int)(14 * s) + 1, chip.Height + (int)(4 * s) + 1);
    }

    /// <summary>The pill keeps the size of its text, in the font it ends up with.</summary>
    private void Fit() { Size = GetPreferredSize(Size.Empty); Invalidate(); }

    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Fit(); }
    protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); Fit(); }
    protected override void OnParentChanged(EventArgs e) { base.OnParentChanged(e); Fit(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Parent?.BackColor ?? Color.White);
        using Font chip = Chip();
        Tones.Pill(e.Graphics, Text, chip, tone, 0, Height / 2, Font.Size / 9.5f, false);
    }
}

/// <summary>
/// A rounded panel: its <see cref="Fill"/> inside a one-pixel <see cref="Border"/>, dashed for a
/// drop area. The controls put on it take the fill as their background.
/// </summary>
internal class Card : Panel
{
    private Color fill = Color.White;
    private Color border = Look.Line;
    private int radius = 10;
    private bool dashed;

    public Card()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
        BackColor = fill;
    }

    /// <summary>The inside colour; it is also the card's BackColor, which its labels inherit.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color Fill { get => fill; set { fill = value; BackColor = value; Invalidate(); } }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color Border { get => border; set { border = value; Invalidate(); } }

    /// <summary>The corner radius in pixels.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Radius { get => radius; set { radius = value; Invalidate(); } }

    /// <summary>Draws the border dashed, the look of a place to drop files.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Dashed { get => dashed; set { dashed = value; Invalidate(); } }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        bool hc = SystemInformation.HighContrast;
        g.Clear(Parent?.BackColor ?? Color.White);
        Rectangle box = new(0, 0, Width - 1, Height - 1);
        using GraphicsPath path = Look.Rounded(box, radius);
        using (var brush = new SolidBrush(hc ? SystemColors.Window : fill))
            g.FillPath(brush, path);
        using var pen = new Pen(hc ? SystemColors.WindowText : border, dashed ? 1.5f : 1f);
        if (dashed) pen.DashStyle = DashStyle.Dash;
        g.DrawPath(pen, path);
    }
}

/// <summary>
/// A card with a glyph, a bold title and a line under it, and an optional button at its right
/// (for example "Attach"). The title and line can change while it shows.
/// </summary>
internal sealed class InfoCard : Card
{
    private readonly Label icon = new() { AutoSize = true, ForeColor = Look.Accent, UseMnemonic = false };
    private readonly Label title = new() { Font = Look.Field, ForeColor = Look.Navy, UseMnemonic = false, AutoEllipsis = true };
    private readonly Label line = new() { ForeColor = Look.Slate, UseMnemonic = false, AutoEllipsis = true };

    /// <summary>The card's button, hidden when the card was made without one.</summary>
    public Button Action { get; }
    private readonly bool hasAction;

    public InfoCard(string title, string line, string glyph, string? secondary)
    {
        Fill = Look.Soft;
        icon.Text = glyph;
        icon.Font = Look.Icons(14);
        this.title.Text = title;
        this.line.Text = line;
        hasAction = secondary != null;
        var button = new PillButton(secondary ?? "") { Visible = hasAction };
        button.FitWidth(90);
        Action = button;
        Controls.AddRange(new Control[] { icon, this.title, this.line, Action });
    }

    /// <summary>The bold first line.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Title { get => title.Text; set { title.Text = value; PerformLayout(); } }

    /// <summary>The detail under the title.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Line { get => line.Text; set { line.Text = value; PerformLayout(); } }

    /// <summary>Glyph at the left, the button at the right, the text between, all centred on the card's height.</summary>
    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        float s = Font.Size / 9.5f;
        icon.Location = new Point((int)(14 * s), (Height - icon.Height) / 2);
        if (hasAction)
        {
            ((PillButton)Action).FitWidth((int)(90 * s));
            Action.SetBounds(Width - Action.Width - (int)(14 * s), (Height - Action.Height) / 2, Action.Width, Action.Height);
        }
        int left = (int)(48 * s);
        int right = hasAction ? Action.Left - (int)(12 * s) : Width - (int)(16 * s);
        int width = Math.Max(1, right - left);
        int titleHeight = TextRenderer.MeasureText(title.Text, title.Font, new Size(width, 0), TextFormatFlags.WordBreak).Height + 2;
        int lineHeight = line.Text.Length == 0 ? 0
            : TextRenderer.MeasureText(line.Text, line.Font, new Size(width, 0), TextFormatFlags.WordBreak).Height + 2;
        int gap = lineHeight > 0 ? (int)(3 * s) : 0;
        int top = Math.Max((int)(6 * s), (Height - titleHeight - gap - lineHeight) / 2);
        title.SetBounds(left, top, width, titleHeight);
        line.SetBounds(left, title.Bottom + gap, width, Math.Max(0, Math.Min(lineHeight, Height - title.Bottom - gap)));
    }
}

/// <summary>
/// The footer's notice: a tinted strip with the kind's glyph, the notice's text and, when it has
/// an action, one button that does it. Its AccessibleName is the notice's text.
/// </summary>
internal sealed class NoticeBox : Control
{
    private readonly float scale;
    private readonly PillButton button = new() { Visible = false, Primary = true };
    private Action? click;
    private bool withButton;
    private string glyph = "\uE946";
    private Color tint = Look.AccentTint, ink = Look.AccentInk;

    /// <param name="scale">The window's enlargement, applied to the box's padding and height.</param>
    public NoticeBox(float scale)
    {
        this.scale = scale;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
        AccessibleRole = AccessibleRole.StaticText;
        Visible = false;
        button.Click += (_, _) => click?.Invoke();
        Controls.Add(button);
    }

    /// <summary>Shows the notice; <paramref name="onClick"/> is what its button does, and without it there is no button.</summary>
    public void Show(Notice n, Action? onClick)
    {
        click = onClick;
        (glyph, tint, ink) = n.Kind == NoticeKind.Good ? ("\uE73E", Look.GoodTint, Look.Good)
            : n.Kind == NoticeKind.Info ? ("\uE946", Look.AccentTint, Look.AccentInk)
            : ("\uE7BA", Look.WarnTint, Look.WarnInk);
        Text = n.Text;
        AccessibleName = n.Text;
        button.Text = n.Action ?? "";
        button.Visible = withButton = onClick != null && !string.IsNullOrEmpty(n.Action);
        Visible = true;
        PerformLayout();
        Invalidate();
    }

    private int Pad => (int)(10 * scale);

    /// <summary>The width that shows the glyph, the whole text and the button.</summary>
    public int PreferredWidth
    {
        get
        {
            using Font icons = Look.Icons(Font.Size * 1.1f);
            int width = Pad + icons.Height + (int)(8 * scale) + TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPrefix).Width + Pad;
            return withButton ? width + ButtonWidth + Pad : width;
        }
    }

    private int ButtonWidth => Math.Max((int)(72 * scale), button.GetPreferredSize(Size.Empty).Width);

    /// <summary>The height of a footer button.</summary>
    public int PreferredHeight => Math.Max((int)(32 * scale), Font.Height + (int)(12 * scale));

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        int height = Math.Max(1, Height - (int)(8 * scale));
        button.SetBounds(Width - Pad / 2 - ButtonWidth, (Height - height) / 2, ButtonWidth, height);
    }

    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? BackColor);
        bool hc = SystemInformation.HighContrast;
        Color text = hc ? SystemColors.WindowText : ink;
        Rectangle box = new(0, 0, Width - 1, Height - 1);
        using (GraphicsPath path = Look.Rounded(box, (int)(8 * scale)))
        using (var brush = new SolidBrush(hc ? SystemColors.Window : tint))
            g.FillPath(brush, path);
        using Font icons = Look.Icons(Font.Size * 1.1f);
        Rectangle mark = new(Pad, 0, icons.Height, Height);
        TextRenderer.DrawText(g, glyph, icons, mark, text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        int x = mark.Right + (int)(8 * scale);
        int right = withButton ? button.Left - (int)(8 * scale) : Width - Pad;
        TextRenderer.DrawText(g, Text, Font, new Rectangle(x, 0, Math.Max(1, right - x), Height), text,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}

/// <summary>
/// The steps of a flow in a row: a numbered circle and a name for each, done steps ticked and the
/// current one filled and bold. This one sits on the navy header; <see cref="LightSteps"/> is the
/// same row on white.
/// </summary>
internal class StepBar : Control
{
    private readonly bool light;
    private string[] names = [];
    private int current = -1;
    private int reserve;

    public StepBar() : this(false) { }

    protected StepBar(bool light)
    {
        this.light = light;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Selectable, false);
        AccessibleRole = AccessibleRole.StaticText;
        Font = new Font("Segoe UI", 9.5f);
    }

    /// <summary>The steps' names, in order.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string[] Names { get => names; set { names = value ?? []; Describe(); } }

    /// <summary>The index of the current step: -1 for none yet, Names.Length once all are done.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Current { get => current; set { current = value; Describe(); } }

    /// <summary>Pixels kept clear at the bar's left, where something else of the header shows.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Reserve { get => reserve; set { reserve = Math.Max(0, value); Invalidate(); } }

    /// <summary>A screen reader hears the step it is on, as the row shows it.</summary>
    private void Describe()
    {
        AccessibleName = current >= 0 && current < names.Length ? $"Step {current + 1} of {names.Length}: {names[current]}"
            : current >= names.Length && names.Length > 0 ? "All steps done" : "";
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        bool hc = SystemInformation.HighContrast;
        g.Clear(hc ? SystemColors.Window : BackColor);
        if (names.Length == 0) return;

        float s = Font.Size / 9.5f;
        int d = Math.Min(Height - 2, (int)(20 * s)), gap = (int)(6 * s);
        using Font plain = new(Font, FontStyle.Regular);
        using Font bold = new(Font, FontStyle.Bold);
        using Font small = new(Font.FontFamily, Font.Size * 0.8f, FontStyle.Bold);
        using Font icons = Look.Icons(Font.Size * 0.75f);
        const TextFormatFlags one = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;

        // Each step is its circle, a gap and its name; the room left over spreads between them.
        // When the names don't all fit, only the current step keeps its name.
        int room = Width - reserve - 2;
        int[] widths = names.Select((n, i) => TextRenderer.MeasureText(g, n, i == current ? bold : plain, Size.Empty, one).Width).ToArray();
        int Total(bool all) => names.Select((_, i) => d + (all || i == current ? gap + widths[i] : 0)).Sum();
        bool all = Total(true) + (names.Length - 1) * (int)(16 * s) <= room;
        int spare = names.Length > 1 ? (room - Total(all)) / (names.Length - 1) : 0;

        var (doneFill, doneInk, nowFill, nowInk, nextEdge, nextInk, nowName, doneName, nextName, join) = light
            ? (Look.AccentTint, Look.Accent, Look.Accent, Color.White, Look.Line, Look.Muted, Look.Navy, Look.Slate, Look.Muted, Look.Line)
            : (Color.FromArgb(5, 199, 233), Look.Navy, Color.White, Look.Navy, Color.FromArgb(90, 106, 130), Color.FromArgb(150, 165, 185),
               Color.White, Color.FromArgb(200, 212, 228), Color.FromArgb(150, 165, 185), Color.FromArgb(60, 78, 104));
        if (hc) (doneFill, doneInk, nowFill, nowInk, nextEdge, nextInk, nowName, doneName, nextName, join) =
            (SystemColors.WindowText, SystemColors.Window, SystemColors.Highlight, SystemColors.HighlightText, SystemColors.WindowText,
             SystemColors.WindowText, SystemColors.WindowText, SystemColors.WindowText, SystemColors.GrayText, SystemColors.WindowText);

        int x = reserve + 1, y = (Height - d) / 2;
        for (int i = 0; i < names.Length; i++)
        {
            bool done = i < current, now = i == current;
            Rectangle circle = new(x, y, d, d);
            using (var brush = new SolidBrush(done ? doneFill : now ? nowFill : hc ? SystemColors.Window : BackColor))
                g.FillEllipse(brush, circle);
            if (!done && !now)
                using (var pen = new Pen(nextEdge, 1.5f))
                    g.DrawEllipse(pen, circle);
            const TextFormatFlags centre = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            if (done) TextRenderer.DrawText(g, "\uE73E", icons, circle, doneInk, centre);
            else TextRenderer.DrawText(g, (i + 1).ToString(), small, circle, now ? nowInk : nextInk, centre);
            x = circle.Right;
            if (all || now)
            {
                x += gap;
                TextRenderer.DrawText(g, names[i], now ? bold : plain, new Rectangle(x, 0, widths[i] + 2, Height),
                    now ? nowName : done ? doneName : nextName, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | one);
                x += widths[i];
            }
            // A short line joins this step to the next across the spare room.
            if (i < names.Length - 1)
            {
                int margin = (int)(8 * s);
                if (spare > 2 * margin)
                    using (var pen = new Pen(join))
                        g.DrawLine(pen, x + margin, Height / 2, x + spare - margin, Height / 2);
                x += Math.Max(spare, 0);
            }
        }
    }
}

/// <summary>The step row of a white dialog: <see cref="StepBar"/> in the light palette.</summary>
internal sealed class LightSteps : StepBar
{
    public LightSteps() : base(true) { BackColor = Color.White; }
}

/// <summary>
/// A dialog's heading: the glyph on a round tint, the title in bold and a line of detail under
/// it, wrapping when it is long. Text is the title.
/// </summary>
internal sealed class WindowHeading : Control
{
    private string line;
    private readonly string glyph;

    public WindowHeading(string title, string line, string glyph)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Selectable, false);
        AccessibleRole = AccessibleRole.StaticText;
        this.line = line ?? "";
        this.glyph = glyph ?? "";
        Text = title;
        AccessibleDescription = this.line;
    }

    /// <summary>The detail under the title.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Line { get => line; set { line = value ?? ""; AccessibleDescription = line; Invalidate(); } }

    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); AccessibleName = Text; Invalidate(); }

    private float S => Font.Size / 9.5f;
    private int Badge => (int)(40 * S);
    private Font TitleFont() => new(Font.FontFamily, Font.Size * 1.3f, FontStyle.Bold);

    /// <summary>The height the title and the wrapped line need at a given width.</summary>
    internal int NeededHeight(int width)
    {
        using Font title = TitleFont();
        int textWidth = Math.Max(1, width - Badge - (int)(12 * S));
        int lineHeight = line.Length == 0 ? 0
            : (int)(2 * S) + TextRenderer.MeasureText(line, Font, new Size(textWidth, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
        return Math.Max(Badge, title.Height + lineHeight);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        bool hc = SystemInformation.HighContrast;
        g.Clear(hc ? SystemColors.Window : Parent?.BackColor ?? Color.White);

        int badge = Math.Min(Height, Badge);
        using Font title = TitleFont();
        int x = badge + (int)(12 * S), width = Math.Max(1, Width - x);
        int lineHeight = line.Length == 0 ? 0
            : TextRenderer.MeasureText(g, line, Font, new Size(width, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
        int gap = lineHeight > 0 ? (int)(2 * S) : 0;
        // The title and line are centred on the height together, and start at the top when they need more.
        int top = Math.Max(0, (Height - title.Height - gap - lineHeight) / 2);

        Rectangle circle = new(0, Math.Max(0, (Height - badge) / 2), badge, badge);
        using (var wash = new SolidBrush(hc ? SystemColors.Window : Look.AccentTint))
            g.FillEllipse(wash, circle);
        using (Font icons = Look.Icons(badge * 0.42f))
            TextRenderer.DrawText(g, glyph, icons, circle, hc ? SystemColors.WindowText : Look.Accent,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        TextRenderer.DrawText(g, Text, title, new Rectangle(x, top, width, title.Height), hc ? SystemColors.WindowText : Look.Navy,
            TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        if (lineHeight > 0)
            TextRenderer.DrawText(g, line, Font, new Rectangle(x, top + title.Height + gap, width, Math.Max(1, Height - top - title.Height - gap)),
                hc ? SystemColors.WindowText : Look.Slate,
                TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}

/// <summary>The edition's name ("Health", "Legal") as a small outlined pill in the header.</summary>
internal sealed class EditionBadge : Control
{
    /// <summary>The header's bright cyan, the colour of its version and website.</summary>
    private static readonly Color Cyan = Color.FromArgb(5, 199, 233);

    public EditionBadge()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Selectable, false);
        AccessibleRole = AccessibleRole.StaticText;
        Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        Size = new Size(0, Font.Height + 6);
    }

    /// <summary>The edition shown; the badge sizes itself to it, and an empty one shows nothing.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Edition
    {
        get => Text;
        set
        {
            Text = value ?? "";
            AccessibleName = Text.Length > 0 ? Text + " edition" : "";
            Size = Text.Length == 0 ? new Size(0, Height)
                : new Size(TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPrefix).Width + 14, Font.Height + 6);
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        if (Text.Length == 0) return;
        Rectangle box = new(0, 0, Width - 1, Height - 1);
        using (GraphicsPath path = Look.Rounded(box, box.Height / 2))
        using (var pen = new Pen(Cyan))
            g.DrawPath(pen, path);
        TextRenderer.DrawText(g, Text, Font, box, Cyan,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
    }
}

/// <summary>The product's logo, scaled to fit its box without distortion.</summary>
internal sealed class LogoBox : PictureBox
{
    public LogoBox()
    {
        SizeMode = PictureBoxSizeMode.Zoom;
        AccessibleRole = AccessibleRole.Graphic;
    }
}
