/*
 * Gives a fixed-size dialog a stepped layout that subclasses fill in: they supply the step names
 * through Steps, draw each step's body in Build, and do the work of Next in NextAsync. Show(i) is
 * the one way into a step. It refreshes the dots, the step count and the title, empties the body
 * and clears the status before it calls Build, so Build always starts from an empty panel. The
 * Say, InfoCard, Confirm and Field helpers add controls to the body at a y the caller chooses.
 * ShowDone switches the form to a final state in which Next closes it with OK.
 */
namespace PDFCompressor;

using ZensaVik.Core;
using ZensaVik.Contracts;
using ZensaVik.Crypto;

/// <summary>
/// Shared chrome for the guided consent form and records request: a mode bar up top, a row of dots with
/// the current action's name against a line through them, the one instruction below, the body, and the
/// Back / Next / Close buttons. Both forms step the same way, so they share it.
/// </summary>
internal abstract class StepForm : Form
{
    protected readonly Label lblStep = new() { AutoSize = false, Font = Look.Heading, ForeColor = Look.Navy };
    protected readonly LightSteps lblSteps = new();
    private readonly ModeBar mode = new("", "");
    protected readonly Panel body = new();
    protected readonly Button btnBack = new PillButton { Text = "&Back" };
    protected readonly Button btnNext = new PillButton { Text = "&Next" };
    protected readonly Label lblStatus = new() { AutoSize = false };
    private readonly Button btnClose = new PillButton { Text = "Close", DialogResult = DialogResult.Cancel };
    /// <summary>
    /// Index of the step on show; only Show sets it, and Back moves to step - 1 while it is above
    /// zero.
    /// </summary>
    protected int step;
    /// <summary>
    /// Right edge that Next stays anchored to, so a wider label grows the button leftwards and Back
    /// moves with it.
    /// </summary>
    private readonly int nextRight;
    /// <summary>
    /// Set by ShowDone; once true, the Next click and any way of closing the window report
    /// DialogResult.OK instead of running another step.
    /// </summary>
    private bool done;

    /// <summary>
    /// Gives the names under the dots and the N in "Step n of N"; Titles must have at least as many
    /// entries, because Show indexes both with the same step.
    /// </summary>
    protected abstract string[] Steps { get; }
    protected virtual string[] Titles => Steps;
    protected abstract void Build(int i);
    /// <summary>
    /// Awaited from the Next click while the form isn't done; the base class never moves to another
    /// step by itself, so an override has to call Show to advance.
    /// </summary>
    protected abstract Task NextAsync();

    protected string ModeText { get => this.mode.Text; set => this.mode.Text = value; }

    /// <summary>Prefix the step line with what the modal collects first ("Request form"), and note which
    /// of its two forms is open (" · Choosing records", " · Records received").</summary>
    protected string StepPrefix = "";
    /// <summary>
    /// Appended straight after the step count with no separator, so it must carry its own, as the "
    /// · " examples above do.
    /// </summary>
    public string PathSuffix = "";

    protected StepForm(string title, string? glyph = null, int width = 608, int bodyHeight = 356)
    {
        this.Text = title;
        try { this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath); }
        catch { /* No icon, no problem. */ }
        this.Font = new Font("Segoe UI", 9.5f);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // Sums the chrome above the body: 10 margin, 28 mode bar, 6 gap, 34 dots, 8 gap, 32 step
        // line and 6 gap, which makes 124, and the body starts there.
        const int top = 10 + 28 + 6 + 34 + 8 + 32 + 6;   // mode bar, progress, step line
        // With the default 356 body the buttons sit at 124 + 356 + 46 = 526, and the client height
        // adds 46 more for 572; the width adds a 16 margin on each side, so 608 becomes 640.
        int buttons = top + bodyHeight + 46;      // then the body and the footer
        ClientSize = new Size(width + 32, buttons + 46);
        BackColor = Color.White;

        this.mode.Text = title;
        this.mode.Glyph = glyph ?? "\uE8A5";                  // the product glyphs, via Segoe MDL2 Assets
        this.mode.SetBounds(16, 10, width, 28);
        this.lblSteps.SetBounds(16, 10 + 28 + 6, width, 34);
        this.lblStep.SetBounds(16, 10 + 28 + 6 + 34 + 8, width, 32);
        this.body.SetBounds(16, top, width, bodyHeight);    // below the step line
        this.body.BackColor = Color.White;
        this.lblStatus.SetBounds(16, top + bodyHeight + 4, width, 36);
        nextRight = 16 + width;
        // Next is right-aligned and 140 wide, and Back is 100 wide, 8 to its left; SetNext redoes
        // both positions when the label changes.
        this.btnNext.SetBounds(16 + width - 140, buttons, 140, 34);
        this.btnBack.SetBounds(btnNext.Left - 100 - 8, buttons, 100, 34);
        this.btnNext.Font = new Font(Font, FontStyle.Bold);
        this.btnClose.SetBounds(16, buttons, 90, 34);
        Controls.AddRange(new Control[] { mode, this.lblSteps, lblStep, body, lblStatus, btnBack, btnNext, btnClose });
        // Escape presses Close, whose Cancel result closes the dialog.
        CancelButton = btnClose;

        btnBack.Click += (_, _) => { if (step > 0) Show(step - 1); };
        btnNext.Click += async (_, _) =>
        {
            if (done) { DialogResult = DialogResult.OK; return; }
            await NextAsync();
        };
        // After ShowDone the title bar's close and Alt+F4 also report OK, so the caller sees the
        // work as finished however the window goes.
        FormClosing += (_, e) => { if (done) DialogResult = DialogResult.OK; };
        Load += (_, _) => GuideForm.FitToScreen(this);
    }

    protected void Show(int i)
    {
        step = i;
        this.lblSteps.Names = Steps;
        this.lblSteps.Current = i;
        // With StepPrefix "Request form", step index 1 of four steps and no suffix, this reads
        // "Request form  ·  Step 2 of 4".
        this.mode.Step = (StepPrefix.Length > 0 ? StepPrefix + "  ·  " : "") + $"Step {i + 1} of {Steps.Length}" + PathSuffix;
        this.lblStep.Text = Titles[i];
        // Clears the previous step's controls before Build adds this step's, so none carry over.
        body.Controls.Clear();
        Status("", false);
        btnBack.Enabled = i > 0;
        Build(i);
    }

    protected void SetNext(string text, bool enabled = true)
    {
        btnNext.Text = text;
        btnNext.Enabled = enabled;
        ((PillButton)btnNext).FitWidth(140);                 // longest label, so everything fits
        // Re-anchors Next to nextRight so its right edge stays put when its width changes, then
        // places Back 8 to its left again.
        btnNext.Left = nextRight - btnNext.Width;
        btnBack.Left = btnNext.Left - 100 - 8;
    }

    protected Label Say(string text, int y, int height = 40, bool bold = false, Color? colour = null)
    {
        // Makes a wrapping label at y across the body's width less 8, at least height tall and
        // taller if the text needs it; mnemonics are off so an & in the text shows as typed.
        var label = new Label
        {
            Text = text,
            ForeColor = colour ?? Look.Ink,
            AutoSize = false,
            Location = new Point(0, y),
            UseMnemonic = false,
        };
        if (bold) label.Font = new Font(Font, FontStyle.Bold);
        var width = body.ClientSize.Width - 8;
        // Measuring at a fixed width and zero height with word breaks returns only the wrapped
        // height, and 4 is added for a little room.
        var needed = TextRenderer.MeasureText(text, label.Font, new Size(width, 0),
            TextFormatFlags.WordBreak).Height + 4;
        label.Size = new Size(width, Math.Max(height, needed));
        body.Controls.Add(label);
        return label;
    }

    /// <summary>A bordered note with a product glyph, a heading and an optional line of detail.
    /// <c>fill</c> overrides the card's fill and <c>ink</c> the glyph colour; the glyph
    /// sits on the card's own fill.</summary>
    protected Card InfoCard(int y, string glyph, string title, string text,
        Color? fill = null, Color? ink = null)
    {
        var shade = fill ?? Look.Soft;
        var width = body.ClientSize.Width - 8;
        const int textLeft = 48;                       // past the glyph's spot, so they can't overlap
        // The text column is the card width less the 48 glyph column and 16 of right padding.
        var measureWidth = width - textLeft - 16;
        var card = new Card { Fill = shade, Border = Look.Line, Radius = 10, Location = new Point(0, y) };
        var icon = new Label { Text = glyph, Font = Look.Icons(14), ForeColor = ink ?? Look.Accent,
            BackColor = shade, AutoSize = true, Location = new Point(14, 14) };
        var header = new Label { Text = title, Font = Look.Field, ForeColor = Look.Navy,
            BackColor = shade, UseMnemonic = false, Location = new Point(textLeft, 13) };
        header.Size = new Size(measureWidth, TextRenderer.MeasureText(title, header.Font,
            new Size(measureWidth, 0), TextFormatFlags.WordBreak).Height + 2);
        card.Controls.AddRange(new Control[] { icon, header });
        var bottom = header.Bottom;
        if (!string.IsNullOrEmpty(text))
        {
            var detail = new Label { Text = text, ForeColor = Look.Slate, BackColor = shade,
                UseMnemonic = false, Location = new Point(textLeft, header.Bottom + 3), Font = Font };
            detail.Size = new Size(measureWidth, TextRenderer.MeasureText(text, detail.Font,
                new Size(measureWidth, 0), TextFormatFlags.WordBreak).Height + 2);
            card.Controls.Add(detail);
            bottom = detail.Bottom;
        }
        // The card's height follows the last label plus 13 padding and is never less than 48, so a
        // one-line card keeps a fixed minimum.
        card.Size = new Size(width, Math.Max(48, bottom + 13));
        body.Controls.Add(card);
        return card;
    }

    /// <summary>
    /// Adds a toggle card 54 tall at y and passes each change of its check to changed; the caller
    /// keeps the value, and this method keeps no copy.
    /// </summary>
    protected ToggleCard Confirm(int y, string text, string line, bool on, Action<bool> changed)
    {
        var box = new ToggleCard
        {
            Text = text, Line = line, Glyph = "\uE73E", Checked = on, Font = Font,
            Bounds = new Rectangle(0, y, body.ClientSize.Width - 8, 54),
        };
        box.CheckedChanged += (_, _) => changed(box.Checked);
        body.Controls.Add(box);
        return box;
    }

    /// <summary>
    /// Puts a caption at y and a single-line box 22 below it; max caps how many characters can be
    /// typed, and the caption also becomes the box's accessible name.
    /// </summary>
    protected TextBox Field(string label, string text, int y, int width, int max)
    {
        body.Controls.Add(new Label { Text = label, Font = Look.Field, ForeColor = Look.Navy, AutoSize = true, Location = new Point(0, y) });
        var box = new TextBox { Text = text, Location = new Point(0, y + 22), Size = new Size(width, 30), MaxLength = max, Font = new Font("Segoe UI", 11) };
        box.AccessibleName = label;
        body.Controls.Add(box);
        return box;
    }

    /// <summary>The finished state: Back and Close go, Next becomes the one Done button, and the heading
    /// under the step count is the point of the whole form.</summary>
    protected void ShowDone(string headline, string line)
    {
        done = true;
        // Sets Current to one past the last index, beyond every step, to mark the finished state.
        this.lblSteps.Current = Steps.Length;
        this.mode.Step = (StepPrefix.Length > 0 ? StepPrefix + "  ·  " : "") + "Done";
        this.lblStep.Text = "";
        body.Controls.Clear();
        Status("", false);
        body.Controls.Add(new WindowHeading(headline, line, "\uE73E")
        { Bounds = new Rectangle(0, 8, body.ClientSize.Width - 8, Font.Height * 5), Font = Font });
        btnBack.Visible = btnClose.Visible = false;
        btnNext.Text = "&Done";
        btnNext.Enabled = true;
        // Enter now presses Done.
        AcceptButton = btnNext;
        btnNext.Focus();
    }

    /// <summary>
    /// problem chooses the warning colour over the good one; an empty text with false is how Show
    /// and ShowDone clear the line.
    /// </summary>
    protected void Status(string text, bool problem = false)
    {
        lblStatus.Text = text;
        lblStatus.ForeColor = problem ? Look.WarnInk : Look.Good;
    }

    /// <summary>Open a file from the wizard with whatever program the machine associated it with,
    /// through the platform's shell wrapper.</summary>
    protected static void Open(string path)
    {
        // A failure to open the file is only logged, so the wizard stays open.
        try { ZensaVik.Platform.Windows.Shell.OpenFile(path); }
        catch (Exception ex) { Diag.Warn("Couldn't open a file", ex); }
    }
}
