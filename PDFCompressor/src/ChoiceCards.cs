/*
 * Choices drawn as cards, and the name entry. OptionCard is one of a set of cards a person picks
 * one of: it paints like ToggleCard (a glyph medallion, a bold title with an optional pill, a
 * line) with a round mark at its right, and the caller decides which card shows as selected.
 * QuestionCard is a ToggleCard that asks a yes-or-no question and remembers whether it has been
 * answered at all. NameBoxes splits a person's name into first and last name boxes and reads and
 * writes the two as one string.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace PDFCompressor;

/// <summary>
/// One card of a pick-one set. Clicking it, or Space or Enter on it, raises <see cref="Chosen"/>;
/// the owner then sets <see cref="Selected"/> on the cards, so the set shows the owner's choice.
/// </summary>
internal sealed class OptionCard : Control
{
    private string title = "", line = "", glyph = "";
    private string? badge;
    private Tone badgeTone;
    private bool selected;
    private bool hover;

    /// <summary>Raised when the person picks this card, whether or not it was already selected.</summary>
    public event Action? Chosen;

    public OptionCard()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.StandardClick, true);
        TabStop = true;
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.RadioButton;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Title { get => title; set { title = value ?? ""; AccessibleName = title; Invalidate(); } }

    /// <summary>What the choice means, under the title.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Line { get => line; set { line = value ?? ""; AccessibleDescription = line; Invalidate(); } }

    /// <summary>The icon glyph on the card's medallion.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Glyph { get => glyph; set { glyph = value ?? ""; Invalidate(); } }

    /// <summary>A small pill after the title, or null for none.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string? Badge { get => badge; set { badge = value; Invalidate(); } }

    /// <summary>The badge pill's colours.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Tone BadgeTone { get => badgeTone; set { badgeTone = value; Invalidate(); } }

    /// <summary>Whether this card shows as the one picked.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Selected { get => selected; set { selected = value; AccessibilityNotifyClients(AccessibleEvents.StateChange, -1); Invalidate(); } }

    /// <summary>Whether it can be picked now; an unavailable card is greyed and its line says why.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Available { get => Enabled; set => Enabled = value; }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        if (Enabled) Chosen?.Invoke();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode is Keys.Space or Keys.Enter && Enabled)
        {
            e.Handled = true;
            Chosen?.Invoke();
            return;
        }
        base.OnKeyDown(e);
    }

    protected override void OnMouseDown(MouseEventArgs e) { if (CanFocus) Focus(); base.OnMouseDown(e); }
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Cursor = Enabled ? Cursors.Hand : Cursors.Default; Invalidate(); }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    protected override AccessibleObject CreateAccessibilityInstance() => new CardAccessible(this);

    /// <summary>Reports the card as checked while it is selected, as a radio button would be.</summary>
    private sealed class CardAccessible(OptionCard owner) : ControlAccessibleObject(owner)
    {
        public override AccessibleStates State => base.State | (owner.selected ? AccessibleStates.Checked : AccessibleStates.None);
        public override string DefaultAction => "Select";
        public override void DoDefaultAction() { if (owner.Enabled) owner.Chosen?.Invoke(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Color.White);
        float s = Font.Size / 9.5f;
        bool hc = SystemInformation.HighContrast;
        bool on = selected && Enabled;
        Rectangle card = new(1, 1, Width - 3, Height - 3);

        // The same card ToggleCard draws: light blue when picked, soft on hover or when unavailable.
        Color fill = hc ? SystemColors.Window : !Enabled ? Look.Soft : on ? Look.AccentTint : hover ? Look.Soft : Color.White;
        Color edge = hc ? SystemColors.WindowText : on || (hover && Enabled) ? Look.Accent : Look.Line;
        using (GraphicsPath shape = Look.Rounded(card, (int)(8 * s)))
        using (var brush = new SolidBrush(fill))
        using (var border = new Pen(edge, on || Focused ? 1.5f : 1))
        {
            g.FillPath(brush, shape);
            g.DrawPath(border, shape);
        }

        int icon = Math.Min(Height - (int)(14 * s), (int)(30 * s));
        Rectangle medallion = new((int)(8 * s), (Height - icon) / 2, icon, icon);
        using (var circle = new SolidBrush(hc ? SystemColors.Window : !Enabled ? Color.FromArgb(234, 238, 243) : on ? Color.White : Look.AccentTint))
            g.FillEllipse(circle, medallion);
        using (var icons = Look.Icons(Font.Size * 1.2f))
            TextRenderer.DrawText(g, glyph, icons, medallion, hc ? SystemColors.WindowText : Enabled ? Look.Accent : Look.Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        // The radio mark at the right: a ring, with a dot when picked.
        int mark = (int)(16 * s);
        Rectangle ring = new(Width - mark - (int)(12 * s), (Height - mark) / 2, mark, mark);
        Color markInk = hc ? SystemColors.WindowText : on ? Look.Accent : Look.Muted;
        using (var pen = new Pen(markInk, 1.5f))
            g.DrawEllipse(pen, ring);
        if (selected)
            using (var dot = new SolidBrush(markInk))
                g.FillEllipse(dot, Rectangle.Inflate(ring, -(int)(4 * s), -(int)(4 * s)));

        int x = medallion.Right + (int)(10 * s);
        int width = Math.Max(1, ring.Left - x - (int)(8 * s));
        int half = Height / 2;
        Color ink = hc ? SystemColors.WindowText : Enabled ? Look.Navy : Look.Muted;
        const TextFormatFlags flags = TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine;
        using (Font bold = new(Font, FontStyle.Bold))
        {
            int titleWidth = Math.Min(width, TextRenderer.MeasureText(g, title, bold, Size.Empty, flags).Width);
            int pill = 0;
            if (!string.IsNullOrEmpty(badge))
            {
                using Font chip = new(Font.FontFamily, Font.Size * 0.82f, FontStyle.Bold);
                // The pill sits after the title, and the title gives way to it when space is short.
                pill = TextRenderer.MeasureText(g, badge, chip, Size.Empty, TextFormatFlags.NoPadding).Width + (int)(22 * s);
                titleWidth = Math.Min(titleWidth, Math.Max(0, width - pill));
                Tones.Pill(g, badge!, chip, Enabled ? badgeTone : Tone.Grey, x + titleWidth + (int)(8 * s), half - bold.Height / 2 - (int)(1 * s), s, false);
            }
            TextRenderer.DrawText(g, title, bold, new Rectangle(x, 0, Math.Max(1, titleWidth), half), ink, flags | TextFormatFlags.Bottom);
        }
        using (Font small = new(Font.FontFamily, Font.Size * 0.92f))
            TextRenderer.DrawText(g, line, small, new Rectangle(x, half + (int)(2 * s), width, half), hc ? SystemColors.WindowText : Enabled ? Look.Slate : Look.Muted,
                flags | TextFormatFlags.Top);

        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(card, -(int)(4 * s), -(int)(4 * s)));
    }
}

/// <summary>
/// A yes-or-no question as a <see cref="ToggleCard"/>: ticked is yes. Until the person (or the
/// owner) answers, <see cref="Answer"/> is null.
/// </summary>
internal sealed class QuestionCard : ToggleCard
{
    private bool? answer;
    private bool setting;

    /// <summary>Raised when the person answers, not when the owner sets <see cref="Answer"/>.</summary>
    public event Action? Answered;

    public QuestionCard()
    {
        CheckedChanged += (_, _) =>
        {
            if (setting) return;
            answer = Checked;
            Answered?.Invoke();
        };
    }

    /// <summary>The question, the card's bold title.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Question { get => Text; set => Text = value; }

    /// <summary>Yes, no, or null while unanswered.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool? Answer
    {
        get => answer;
        set
        {
            answer = value;
            setting = true;
            try { Checked = value == true; }
            finally { setting = false; }
        }
    }

    /// <summary>Whether the answer is yes.</summary>
    public bool Yes => answer == true;

    /// <summary>Whether it can be answered now; while not, the card is greyed and shows its OffLine.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Available { get => Enabled; set => Enabled = value; }
}

/// <summary>
/// A person's name as a first-name box and a last-name box side by side, read and written as one
/// string: Text joins the two with a space, and setting Text puts the last word in the last-name
/// box. TextChanged is raised when either box changes.
/// </summary>
internal sealed class NameBoxes : UserControl
{
    private readonly TextBox first = new(), last = new();
    private readonly ToolTip tips = new();
    private string label = "";
    private bool setting;

    public NameBoxes()
    {
        Size = new Size(284, 24);
        foreach (TextBox box in new[] { first, last })
        {
            box.TextChanged += (_, _) => { if (!setting) OnTextChanged(EventArgs.Empty); };
            Controls.Add(box);
        }
        tips.SetToolTip(first, "First name");
        tips.SetToolTip(last, "Last name");
        Label = "";
        Disposed += (_, _) => tips.Dispose();
    }

    /// <summary>The word that names whose name it is ("Your", "Patient"), spoken before each box's name.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Label
    {
        get => label;
        set
        {
            label = value ?? "";
            first.AccessibleName = (label + " first name").Trim();
            last.AccessibleName = (label + " last name").Trim();
            AccessibleName = (label + " name").Trim();
        }
    }

    /// <summary>The most characters each box takes.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int MaxLength { get => first.MaxLength; set => first.MaxLength = last.MaxLength = value; }

    /// <summary>The whole name: the first names, a space and the last name, trimmed.</summary>
    [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public override string Text
    {
        get => (first.Text.Trim() + " " + last.Text.Trim()).Trim();
        set
        {
            string name = (value ?? "").Trim();
            int split = name.LastIndexOf(' ');
            setting = true;
            try
            {
                first.Text = split < 0 ? name : name.Substring(0, split).Trim();
                last.Text = split < 0 ? "" : name.Substring(split + 1);
            }
            finally { setting = false; }
            OnTextChanged(EventArgs.Empty);
        }
    }

    /// <summary>Empties both boxes.</summary>
    public void Clear() => Text = "";

    /// <summary>Selecting the name selects its first box, and Tab goes on from box to box.</summary>
    protected override void Select(bool directed, bool forward)
    {
        if (directed) base.Select(directed, forward);
        else first.Select();
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        if (!first.Focused && !last.Focused) first.Focus();
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        int gap = (int)(6 * Font.Size / 9.5f);
        int half = (ClientSize.Width - gap) / 2;
        first.SetBounds(0, 0, half, ClientSize.Height);
        last.SetBounds(half + gap, 0, ClientSize.Width - half - gap, ClientSize.Height);
    }
}
