/*
 * Draws and wires the email-sending choice. OptionTile is a radio button that paints itself as a
 * rounded card. The card holds a radio circle, a bold title, wrapped detail text and an optional
 * pill. SendWayPicker asks SendWays which options this environment offers and stacks one
 * 620-pixel-wide tile per option. It then preselects the requested or saved way, or the best fit
 * if that way is missing or unavailable. Picking a normal tile calls Choose, which applies the
 * way, saves at once, refreshes the sign-in panel and raises Changed; the fallback tile needs a
 * confirmation first. The sign-in panel runs one connect attempt at a time, under a cancellation
 * source shared with the Stop button and disposal.
 */
using System.ComponentModel;
using ZensaVik.Core;
using ZensaVik.Platform.Windows;

namespace PDFCompressor;

/// <summary>A tile styled like the setup wizard's options: round radio, title, wrapped detail.</summary>
sealed class OptionTile : RadioButton
{
    /// <summary>
    /// True while the pointer is over the tile; it only picks the hover fill when the tile is
    /// neither disabled nor checked.
    /// </summary>
    private bool hover;

    /// <summary>Optional pill shown at the tile's top right ("Suggested").</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string? Pill { get; set; }
    /// <summary>Draw the pill in warning colours.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool PillWarn { get; set; }
    /// <summary>The plain-language explanation wrapped under the title.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Detail { get; set; } = "";

    public OptionTile()
    {
        // Button appearance with UserPaint hands all drawing to OnPaint, while the control keeps
        // RadioButton's Checked behaviour; double buffering and ResizeRedraw prevent flicker and
        // stale pixels after a resize.
        Appearance = Appearance.Button;
        AutoSize = false;
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
    }

    /// <summary>
    /// Every state that changes the look invalidates, so OnPaint redraws; hover is updated before
    /// the repaint is requested.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnCheckedChanged(EventArgs e)
    {
        // Mono's RadioButton flips itself on a click even with AutoCheck off; that is undone here,
        // before the click is handled, as on Windows.
        if (clicking) { clicking = false; Checked = !Checked; return; }
        Invalidate(); base.OnCheckedChanged(e);
    }
    private bool clicking;
    protected override void OnClick(EventArgs e) { clicking = !AutoCheck && !OperatingSystem.IsWindows(); base.OnClick(e); clicking = false; }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        bool hc = SystemInformation.HighContrast;
        // High contrast drops the custom palette and uses system colours throughout; otherwise the
        // background matches the parent so the rounded corners blend in.
        g.Clear(hc ? SystemColors.Window : Parent?.BackColor ?? Color.White);
        // All sizes scale from a 9.5pt design font: at 9.5pt the scale is 1, and at 19pt it is 2,
        // so every offset doubles.
        float scale = Font.Size / 9.5f;
        // Inset by 1 and shrunk by 3 so a 2-pixel border stays inside the client area.
        var rect = new Rectangle(1, 1, Width - 3, Height - 3);
        using (var path = Look.Rounded(rect, (int)(10 * scale)))
        {
            // Fill precedence is high contrast, then disabled, then checked, then hover, else
            // white, so a checked tile keeps its tint under the pointer.
            var fill = hc ? SystemColors.Window
                : !Enabled ? Look.Soft
                : Checked ? Look.AccentTint
                : hover ? Look.Soft : Color.White;
            var ring = hc ? SystemColors.WindowText
                : Checked || Focused ? Look.Accent : Look.Line;
            using var fillBrush = new SolidBrush(fill);
            g.FillPath(fillBrush, path);
            using var pen = new Pen(ring, Checked || Focused ? 2f : 1f);
            g.DrawPath(pen, path);
        }

        // Radio circle, with a dot in the accent colour when selected.
        int radioSize = (int)(16 * scale), radioLeft = (int)(14 * scale);
        // Centred vertically: a height of 60 with a 16-pixel radio gives a top of 22.
        var radio = new Rectangle(radioLeft, (Height - radioSize) / 2, radioSize, radioSize);
        var accent = hc ? SystemColors.WindowText : (Enabled ? Look.Accent : Look.Muted);
        using (var ringPen = new Pen(Checked ? accent : (hc ? SystemColors.WindowText : Look.Muted), 1.5f))
            g.DrawEllipse(ringPen, radio);
        if (Checked)
        {
            using var dot = new SolidBrush(accent);
            // The dot is the circle shrunk by 4 on each side, so it is 8 pixels across at scale 1.
            g.FillEllipse(dot, Rectangle.Inflate(radio, -(int)(4 * scale), -(int)(4 * scale)));
        }

        // Text starts 12 past the radio, and its right margin equals the radio's left margin.
        int textLeft = radio.Right + (int)(12 * scale);
        int textWidth = Width - textLeft - radioLeft;
        var titleColor = hc ? (Enabled ? SystemColors.WindowText : SystemColors.GrayText)
            : (Enabled ? Look.Navy : Look.Muted);
        var detailColor = hc ? titleColor
            : (Enabled ? Look.Slate : Look.Muted);
        // Not in a using block; the finally below disposes it after all drawing, including the
        // pill branch.
        var titleFont = new Font(Font, FontStyle.Bold);
        try
        {
            // Width taken by the pill at the right; only the title is narrowed by it, and the
            // detail may run underneath.
            int reserved = 0;
            if (!string.IsNullOrEmpty(Pill))
            {
                using var pillFont = new Font(Font.FontFamily, Font.Size * 0.85f, FontStyle.Bold);
                var size = TextRenderer.MeasureText(g, Pill, pillFont);
                // The pill is its text width plus 12, flush with the right margin, 8 from the top.
                reserved = size.Width + (int)(12 * scale);
                var pill = new Rectangle(Width - radioLeft - reserved, (int)(8 * scale),
                                         reserved, pillFont.Height + (int)(4 * scale));
                // A radius of half the height makes the ends fully round.
                using (var back = Look.Rounded(pill, pill.Height / 2))
                using (var fill = new SolidBrush(hc ? SystemColors.Highlight : (PillWarn ? Look.WarnTint : Look.GoodTint)))
                    g.FillPath(fill, back);
                TextRenderer.DrawText(g, Pill, pillFont, pill,
                    hc ? SystemColors.HighlightText : (PillWarn ? Look.WarnInk : Look.Good),
                    TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
            }

            int titleH = titleFont.Height;
            int detailH = TextRenderer.MeasureText(g, Detail, Font,
                new Size(textWidth, 0), TextFormatFlags.WordBreak).Height;
            // The title and detail block is centred but never closer than 6 to the top; at height
            // 80, title 17 and detail 30 at scale 1, top is (80-17-30-2)/2 = 15.
            int top = Math.Max((int)(6 * scale), (Height - titleH - detailH - (int)(2 * scale)) / 2);
            // NoPrefix shows ampersands literally; EndEllipsis cuts an over-long title instead of
            // wrapping it.
            TextRenderer.DrawText(g, Text, titleFont,
                new Rectangle(textLeft, top, textWidth - reserved - (int)(6 * scale), titleH),
                titleColor, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            // The detail box reaches the bottom edge, and any text beyond it is ellipsised.
            TextRenderer.DrawText(g, Detail, Font,
                new Rectangle(textLeft, top + titleH + (int)(2 * scale), textWidth, Height - top - titleH),
                detailColor, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);

            // The focus rectangle appears only when keyboard cues are on, drawn 4 inside the
            // border.
            if (Focused && ShowFocusCues)
                ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(rect, -(int)(4 * scale), -(int)(4 * scale)));
        }
        finally { titleFont.Dispose(); }
    }
}

/// <summary>
/// How the app sends email: the options, then a sign-in panel when sending from an email
/// account is chosen.
/// </summary>
sealed class SendWayPicker : UserControl
{
    /// <summary>
    /// Every choice and sign-in writes into this object, and Save persists it.
    /// </summary>
    private readonly AppSettings settings;
    /// <summary>
    /// Options paired with their tiles, in display order; Selected scans this list for the checked
    /// tile.
    /// </summary>
    private readonly List<(SendWays.Option Option, OptionTile Tile)> tiles = new();
    private readonly Panel signInPanel = new();
    private readonly Label lblAccount = new(), lblProblem = new(), lblNote = new();
    private readonly Label lblFallback = new(), lblCaution = new();
    /// <summary>
    /// Set only if an option is the fallback; that tile does not auto-check, so the confirmation
    /// decides whether it gets selected.
    /// </summary>
    private OptionTile? fallbackTile;
    private readonly Button btnMicrosoft = new PillButton(), btnGoogle = new PillButton(),
                            btnDisconnect = new PillButton(), btnStop = new PillButton();
    private readonly LinkLabel lnkConsent = new();
    /// <summary>
    /// Non-null only while a sign-in runs; it blocks a second concurrent attempt and is what Stop
    /// and disposal cancel.
    /// </summary>
    private CancellationTokenSource? signingIn;
    /// <summary>
    /// When false, the panel stays hidden, the height leaves it out, and Problem defers to the
    /// wizard's check instead of asking to sign in.
    /// </summary>
    private readonly bool signInHere;
    private DateTime failedAt = DateTime.MinValue;   // throttle a click storm on a broken provider

    /// <summary>The choice changed (so the caller can re-check Save).</summary>
    public event Action? Changed;

    /// <param name="signInHere">
    /// Whether this control has room for the sign-in panel below the options.
    /// </param>
    public SendWayPicker(AppSettings s, string? preselect = null, bool signInHere = true)
    {
        settings = s;
        this.signInHere = signInHere;
        Font = new Font("Segoe UI", 9.5f);
        Size = new Size(620, 490);

        // Captures what this PC and these settings offer: the detected email app, whether
        // Microsoft and Google sign-in are ready, the practice address, and whether server email
        // is not switched off.
        var env = new SendWays.Environment(
            EmailApp.Detect(),
            WindowsMailAccounts.MicrosoftReady(s),
            WindowsMailAccounts.GoogleReady(s),
            s.PracticeEmail,
            !s.ServerEmailOff);
        var options = SendWays.Options(env);
        // Pre-select by the explicit request or the saved way; one that is missing or
        // unavailable here falls back to the best fit.
        string chosen = preselect ?? SendWays.IdFor(s);
        // A saved way whose option is now disabled is replaced by BestFit, which also weighs
        // whether an account is connected and its address.
        var current = options.FirstOrDefault(o => o.Id == chosen);
        if (current == null || current.Unavailable != null)
            chosen = SendWays.BestFit(env, s.HasMailAccount, s.MailAccountAddress);

        // y is the running top of the next control, and tab sets the tiles' keyboard order.
        int y = 0, tab = 0;
        foreach (var option in options)
        {
            // A bold heading goes above the fallback tile and pushes it down 26.
            if (option.Fallback)
            {
                lblFallback.Text = "If none of these work with your email";
                lblFallback.SetBounds(0, y + 2, 620, 22);
                lblFallback.Font = new Font(Font, FontStyle.Bold);
                lblFallback.ForeColor = Look.Slate;
                Controls.Add(lblFallback);
                y += 26;
            }
            // Gray out and explain anything we've determined isn't going to work.
            string detailText = option.Unavailable != null ? $"{option.Detail} {option.Unavailable}."
                : (option.Note != null ? $"{option.Detail} {option.Note}." : option.Detail);
            // Each tile is sized to its wrapped detail, so an unavailability reason or note isn't
            // clipped.
            int tileH = TileHeight(detailText);
            // Unavailable options are disabled and never start checked. The fallback never shows
            // the pill, even when suggested, and has AutoCheck off, so a click alone doesn't
            // select it.
            var tile = new OptionTile
            {
                Text = option.Title,
                Detail = detailText,
                Bounds = new Rectangle(0, y, 620, tileH),
                TabIndex = tab++,
                Enabled = option.Unavailable == null,
                Pill = option.Suggested && !option.Fallback ? "Suggested" : null,
                PillWarn = false,
                AccessibleName = option.Title,
                AccessibleDescription = option.Fallback
                    ? $"{detailText} Sent by ZensaVik's separate mail service, which never has your files."
                    : detailText,
                Checked = option.Id == chosen && option.Unavailable == null,
                AutoCheck = !option.Fallback
            };
            // Each handler captures its own option.
            var pickedOption = option;
            if (option.Fallback)
            {
                fallbackTile = tile;
                // Click is used, not CheckedChanged, because this tile never checks itself;
                // ConfirmFallback decides.
                tile.Click += (_, _) => ConfirmFallback(pickedOption);
            }
            else
            {
                // This fires both for the tile being unchecked and for the one being checked, and
                // only the newly checked one acts. The fallback tile is cleared explicitly because
                // it does not auto-check.
                tile.CheckedChanged += (_, _) =>
                {
                    if (!tile.Checked) return;
                    if (fallbackTile != null) fallbackTile.Checked = false;
                    Choose(pickedOption);
                };
            }
            tiles.Add((option, tile));
            Controls.Add(tile);
            y += tileH + 6;
            // The caution line sits under the fallback tile, overlapping the 6-pixel gap by 2.
            if (option.Fallback)
            {
                lblCaution.Text = "Sent by ZensaVik's separate mail service, which never has your files.";
                lblCaution.ForeColor = Look.Slate;
                int cautionH = TextHeight(lblCaution.Text, Font);
                lblCaution.SetBounds(0, y - 2, 620, cautionH);
                Controls.Add(lblCaution);
                y += cautionH;
            }
        }

        // The note points business addresses at signing in, everyone else at their email app.
        lblNote.ForeColor = Look.Slate;
        // SuggestBusiness picks the message; the other wording names Gmail only when Google
        // sign-in is ready.
        lblNote.Text = SendWays.SuggestBusiness(env)
            ? $"{s.PracticeEmail.Trim()} is a business address: sign in to send from it."
            : $"{(env.GoogleReady ? "Outlook.com, Hotmail and Gmail work with sign-in." : "Outlook.com and Hotmail work with sign-in.")} Bigpond and other internet-provider email: choose Your email app.";
        int noteH = TextHeight(lblNote.Text, Font);
        lblNote.SetBounds(0, y, 620, noteH);
        Controls.Add(lblNote);
        y += noteH + 6;

        // The panel always gets a position and a 110-pixel height, even when it will never be
        // shown.
        signInPanel.SetBounds(0, y, 620, 110);
        // Without room for the panel only the options are counted in the height.
        Height = y + (signInHere ? 110 : 0);

        // - Sign-in panel (visible for the Email account way) -
        lblAccount.SetBounds(0, 0, 620, 22);
        lblAccount.Font = new Font(Font, FontStyle.Bold);
        lblAccount.ForeColor = Look.Navy;
        btnMicrosoft.Text = "Sign in with Microsoft...";
        btnMicrosoft.SetBounds(0, 26, 210, 32);
        btnGoogle.Text = "Sign in with Google...";
        btnGoogle.SetBounds(218, 26, 190, 32);
        // Disconnect shares the Microsoft button's spot; ShowState shows one or the other.
        btnDisconnect.Text = "Disconnect";
        btnDisconnect.SetBounds(0, 26, 120, 32);
        btnStop.Text = "Stop waiting";
        btnStop.SetBounds(416, 26, 110, 32);
        // Shown only while ConnectAsync is waiting.
        btnStop.Visible = false;
        lblProblem.SetBounds(0, 60, 620, 30);
        lblProblem.ForeColor = Ui.Bad;
        lnkConsent.SetBounds(0, 90, 620, 20);
        lnkConsent.Text = "Microsoft 365 asks for an administrator's approval? Copy the approval link for them.";
        // Only the phrase "Copy the approval link" is clickable; its start is found by searching
        // the text.
        lnkConsent.LinkArea = new LinkArea(lnkConsent.Text.IndexOf("Copy"), "Copy the approval link".Length);
        lnkConsent.LinkClicked += (_, _) =>
        {
            // Copies the admin consent address built from the configured Microsoft client id, then
            // reuses the problem label in green as confirmation.
            Clipboard.SetText(MailApps.MicrosoftAdminConsentUrl(settings.MicrosoftClientId));
            lblProblem.ForeColor = Ui.Good;
            lblProblem.Text = "Approval link copied. Paste it into an email to your IT administrator.";
        };
        signInPanel.Controls.AddRange(new Control[] { lblAccount, btnMicrosoft, btnGoogle, btnDisconnect, btnStop, lblProblem, lnkConsent });
        Controls.Add(signInPanel);

        // Both sign-in buttons go through ConnectAsync, which supplies the cancellation token and
        // handles failures.
        btnMicrosoft.Click += async (_, _) => await ConnectAsync(ct =>
            WindowsMailAccounts.ConnectMicrosoftAsync(settings, ct));
        btnGoogle.Click += async (_, _) => await ConnectAsync(ct =>
            WindowsMailAccounts.ConnectGoogleAsync(settings, ct));
        btnDisconnect.Click += async (_, _) =>
        {
            // Disabled during the call to block repeat clicks, and re-enabled whether or not it
            // failed; the panel and listeners then refresh.
            btnDisconnect.Enabled = false;
            try { await WindowsMailAccounts.DisconnectAsync(settings); }
            catch (Exception ex) { Diag.Error("Email account: disconnecting failed", ex); lblProblem.ForeColor = Ui.Bad; lblProblem.Text = $"Couldn't disconnect: {ex.Message}"; }
            btnDisconnect.Enabled = true;
            ShowState();
            Changed?.Invoke();
        };
        // Stop and disposal both cancel the running sign-in, and ConnectAsync then catches
        // OperationCanceledException.
        btnStop.Click += (_, _) => signingIn?.Cancel();
        Disposed += (_, _) => signingIn?.Cancel();
        // Sets up the panel for the preselected tile.
        ShowState();
    }

    /// <summary>Height one option tile needs so its long note wraps instead of being clipped.</summary>
    private int TileHeight(string detail)
    {
        // Mirrors OptionTile's layout at scale 1: 620 wide minus 42 for the radio column and 14
        // for the right margin. The minimum is 50; a 17-pixel title with a 34-pixel detail gives
        // 65.
        using var titleFont = new Font(Font, FontStyle.Bold);
        int textWidth = 620 - 42 - 14;
        return Math.Max(50, titleFont.Height + TextHeight(detail, Font, textWidth) + 14);
    }

    /// <summary>Height a wrapped single paragraph needs (Label AutoSize measures too small for these).</summary>
    private static int TextHeight(string text, Font font, int width = 620)
        => TextRenderer.MeasureText(text, font, new Size(width, 0),
               TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height + 2;

    /// <summary>The option the staff chose.</summary>
    public SendWays.Option? Selected
        => tiles.FirstOrDefault(x => x.Tile.Checked).Option;

    /// <summary>Why the chosen way still needs something, or null if it's all set.</summary>
    public string? Problem()
    {
        // Selected is null when no tile is checked, because FirstOrDefault then returns a default
        // tuple whose option is null.
        var o = Selected;
        if (o == null) return null;
        // Only an unconnected account way, in a control that shows the panel, gets the local
        // sign-in message; everything else goes to the wizard's check.
        if (o.SendBy != "account" || settings.HasMailAccount || !signInHere)
            return SetupWizard.ChoiceProblem(o, settings);
        return "Sign in first, or choose another way.";
    }

    private void ConfirmFallback(SendWays.Option o)
    {
        // Nothing to confirm if it's already chosen; the field is non-null here because only the
        // fallback tile wires this handler.
        if (fallbackTile!.Checked) return;
        // No is the default button, so pressing Enter declines.
        var answer = MessageBox.Show(FindForm(),
            $"Use \"Let ZensaVik send it\" only if your practice has no email ZensaVik can sign in to and no Outlook or email app on this PC (for example, Bigpond email with no mail app).\n\n" +
            $"Sent by ZensaVik's separate mail service, which never has your files.\n\n" +
            $"For request emails it doesn't reduce security: the link carries no file key.\n\n" +
            $"Use it anyway?", o.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (answer != DialogResult.Yes) return;

        // The other tiles are unchecked by hand, because the fallback does not auto-check and so
        // doesn't clear them itself.
        foreach (var (_, tile) in tiles) if (tile != fallbackTile) tile.Checked = false;
        fallbackTile.Checked = true;
        Diag.Info("Email: \"Let ZensaVik send it\" chosen after the confirmation.");
        Choose(o);
    }

    /// <summary>Apply the chosen way if the settings don't hold it yet.</summary>
    public void Commit()
    {
        // Account ways are skipped here, since Choose sets SendBy to account only once connected;
        // other ways are applied only if the saved SendBy differs.
        var o = Selected;
        if (o != null && o.SendBy != "account" && settings.SendBy != o.SendBy) Choose(o);
    }

    private void Choose(SendWays.Option o)
    {
        // Clears any earlier error before applying the new way.
        lblProblem.Text = "";
        SetupWizard.Choose(settings, o);
        // The account way becomes the sending way only when an account is connected.
        if (o.SendBy == "account" && settings.HasMailAccount) settings.SendBy = "account";
        // Saved immediately; a failed save is only logged, so the display and Changed still
        // update.
        Save();
        ShowState();
        Changed?.Invoke();
    }

    private void Save()
    {
        // Saved as they go.
        try { settings.Save(); }
        catch (Exception ex) { Diag.Warn("Couldn't save this user's settings", ex); }
    }

    private async Task ConnectAsync(Func<CancellationToken, Task> connect)
    {
        // Ignores clicks while a sign-in runs, or within 2 seconds of a failure: a click 1.5 s
        // after an error does nothing.
        if (signingIn != null || DateTime.UtcNow - failedAt < TimeSpan.FromSeconds(2)) return;
        lblProblem.Text = "";
        btnMicrosoft.Enabled = btnGoogle.Enabled = false;
        btnStop.Visible = true;
        lblAccount.Text = "Waiting for you to sign in...";
        // The source cancels itself after 5 minutes, so an abandoned sign-in ends as "Sign-in
        // stopped"; it is disposed when the block ends.
        using (signingIn = new CancellationTokenSource(TimeSpan.FromMinutes(5)))
        {
            try
            {
                await connect(signingIn.Token);
                if (settings.HasMailAccount) Diag.Info($"Email account: connected ({MailProviders.Name(settings.MailAccountProvider)}).");
            }
            catch (OperationCanceledException) { lblProblem.ForeColor = Ui.Bad; lblProblem.Text = "Sign-in stopped. Try again."; }
            catch (Exception ex)
            {
                Diag.Error("Email account: sign-in failed", ex);
                lblProblem.ForeColor = Ui.Bad; lblProblem.Text = ex.Message;
                failedAt = DateTime.UtcNow;   // a couple of seconds before another attempt (no loop)
            }
        }
        // Cleared after disposal, so Stop and the Disposed handler can't reach a disposed source
        // and a new attempt is allowed.
        signingIn = null;
        // The control may have been closed while waiting, so no further UI work is done then.
        if (IsDisposed) return;
        btnStop.Visible = false;
        ShowState();
        Changed?.Invoke();
        // Put keyboard focus back near where the user was.
        if (!settings.HasMailAccount) FindForm()?.ActiveControl?.Parent?.Focus();
    }

    private void ShowState()
    {
        // The panel only matters for the account way; other ways just hide it and leave its labels
        // as they were.
        bool account = Selected?.SendBy == "account";
        signInPanel.Visible = account && signInHere;
        if (!account) return;
        bool connected = settings.HasMailAccount;
        lblAccount.Text = connected
            ? "Connected: " + settings.MailAccountAddress + " (" + MailProviders.Name(settings.MailAccountProvider) + ")"
            : "Not connected yet";
        btnDisconnect.Visible = connected;
        btnMicrosoft.Visible = btnGoogle.Visible = !connected;
        // Enabled from readiness, which also restores the buttons that ConnectAsync disabled.
        btnMicrosoft.Enabled = WindowsMailAccounts.MicrosoftReady(settings);
        btnGoogle.Enabled = WindowsMailAccounts.GoogleReady(settings);
        if (!btnGoogle.Enabled) btnGoogle.Text = "Google: coming soon";
        // The approval link shows only for the business option, before connecting, when Microsoft
        // sign-in is ready.
        lnkConsent.Visible = !connected && btnMicrosoft.Enabled && Selected?.Id == "business";
    }
}
