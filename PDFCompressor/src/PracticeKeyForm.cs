/*
 * Builds the modal dialogs for the practice passphrase and for checking other practices' codes,
 * all as static helpers over a shared CloudClient. EnsureAsync asks the cloud which setup state
 * this PC is in, then either creates a passphrase and shows it once through ShowPassphrase, or
 * hands over to EnterAsync. ChangeAsync collects the current passphrase through TextPrompt and
 * then shows the new one through ShowPassphrase. ShowPracticeKey lists this PC's code and its
 * trusted practices, and routes each card's action to ChangeAsync or to a phone check. Every
 * window starts from NewForm, and cloud and network failures surface as on-screen messages rather
 * than exceptions.
 */
using ZensaVik.Core;
using ZensaVik.Crypto;

namespace PDFCompressor;

internal static class PracticeKeyForm
{
    /// <summary>
    /// Gives every dialog the same fixed, centred, non-resizable look, 560 wide with a
    /// caller-chosen height; callers may still resize it afterwards, as ShowPracticeKey does.
    /// </summary>
    private static Form NewForm(string title, int height)
    {
        var f = new Form
        {
            Text = title,
            Font = new Font("Segoe UI", 9.5f),
            AutoScaleMode = AutoScaleMode.Dpi,
            BackColor = Color.White,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(560, height),
            ShowInTaskbar = false,
        };
        // Any failure to read the executable's icon is swallowed, so the dialog still opens, just
        // without that icon.
        try { f.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch { }
        return f;
    }

    /// <summary>Makes this PC's practice passphrase the first time, or has the person enter the one their practice already has. Returns whether they're set up.</summary>
    public static async Task<bool> EnsureAsync(IWin32Window owner, CloudClient cloud)
    {
        PracticeKeySetup state;
        // Only cloud and HTTP failures are caught here; any other exception propagates to the
        // caller.
        try { state = await cloud.PracticeKeySetupAsync(CancellationToken.None); }
        catch (Exception ex) when (ex is CloudException or HttpRequestException)
        {
            Diag.Warn("Couldn't check the practice passphrase", ex);
            return false; // can't proceed offline, but don't block the whole app forever
        }
        // Any state not listed below falls to default and counts as not set up.
        switch (state)
        {
            case PracticeKeySetup.Ready:
                return true;

            case PracticeKeySetup.Create:
            {
                // Declining returns false before anything is created in the cloud.
                if (!Ask.Show(owner, "\uE72E", "Set up records transfers",
                        "ZensaVik makes your practice passphrase. It lets other practices send records straight to you, and only you can open them.",
                        "Make it", "Not now"))
                    return false;
                try
                {
                    // The new words are shown straight away; made: true adds the note that an
                    // Owner must approve the passphrase on the portal.
                    var words = await cloud.CreatePracticeKeyAsync(CancellationToken.None);
                    ShowPassphrase(owner, words, cloud.OwnPracticeCode, made: true);
                    return true;
                }
                catch (Exception ex) when (ex is CloudException or HttpRequestException)
                {
                    MessageBox.Show(owner, ex.Message, "ZensaVik", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
            }

            case PracticeKeySetup.Enter:
                return await EnterAsync(owner, cloud);

            default:
                return false;
        }
    }

    /// <summary>
    /// The dialog stays open across failed attempts; only a successful cloud check sets done and
    /// closes it, so Not now or the window's close button yields false.
    /// </summary>
    private static async Task<bool> EnterAsync(IWin32Window owner, CloudClient cloud)
    {
        using var f = NewForm("Practice passphrase", 210);
        WindowHeading heading;
        // After a reset the heading switches to a warning icon and tells the user to call support
        // if the reset was unexpected.
        if (!cloud.OwnKeyWasReset)
        {
            heading = new WindowHeading("Enter your practice passphrase", "The 6 words, once on this PC. Ask your practice manager if you don't have it.", "\uE72E") { Bounds = new Rectangle(16, 12, 528, 56) };
        }
        else
        {
            heading = new WindowHeading("Enter the new practice passphrase", "It was reset. If nobody at your practice reset it, call ZensaVik support.", "\uE7BA") { Bounds = new Rectangle(16, 12, 528, 56) };
        }
        // Lower casing turns typed text into lowercase, so what is checked and sent is always
        // lowercase.
        var box = new TextBox
        {
            Bounds = new Rectangle(16, 84, 528, 30),
            Font = new Font("Segoe UI", 13f),
            CharacterCasing = CharacterCasing.Lower,
            AccessibleName = "Practice passphrase",
            UseSystemPasswordChar = false,
        };
        var problem = new Label { Bounds = new Rectangle(16, 120, 528, 36), ForeColor = Look.WarnInk };
        // Continue has no DialogResult, so clicking it never closes the form by itself; the click
        // handler closes it by setting f.DialogResult on success.
        var ok = new PillButton("&Continue", primary: true) { Bounds = new Rectangle(340, 162, 100, 34) };
        var notNow = new PillButton("Not now") { Bounds = new Rectangle(448, 162, 96, 34), DialogResult = DialogResult.Cancel };
        f.Controls.AddRange(new Control[] { heading, box, problem, ok, notNow });
        f.AcceptButton = ok;
        f.CancelButton = notNow;

        // Both are captured by the click handler; tries counts only rejected passphrases and
        // starts from zero each time this dialog opens.
        bool done = false;
        int tries = 0;
        ok.Click += async (s, e) =>
        {
            // The local format check runs first, so a malformed entry never reaches the cloud.
            var bad = PracticeKeys.Problem(box.Text);
            if (bad != null) { problem.ForeColor = Look.WarnInk; problem.Text = bad; return; }
            // Disabled while the await is pending, so a second Enter or click can't start another
            // check.
            ok.Enabled = false;
            problem.ForeColor = Look.Slate;
            problem.Text = "Checking...";
            try
            {
                await cloud.EnterPassphraseAsync(box.Text, CancellationToken.None);
                done = true;
                f.DialogResult = DialogResult.OK;
            }
            catch (PracticeKeyException ex)
            {
                problem.ForeColor = Look.WarnInk;
                // Tries 1 to 4 show the cloud's message and re-enable Continue; on the fifth
                // rejection ++tries reaches 5, the fixed message replaces it and Continue stays
                // disabled, leaving only Not now.
                problem.Text = ++tries >= 5
                    ? "That's 5 wrong tries. Check the passphrase with your practice manager and try again later."
                    : ex.Message;
                ok.Enabled = tries < 5;
                box.SelectAll();
            }
            catch (Exception ex) when (ex is CloudException or HttpRequestException)
            {
                // Network and cloud errors don't count as tries and re-enable Continue for another
                // attempt.
                problem.ForeColor = Look.WarnInk;
                problem.Text = ex.Message;
                ok.Enabled = true;
            }
        };
        f.ShowDialog(owner);
        return done;
    }

    /// <summary>Shows the new passphrase, once. The caller only ever gets it back from the cloud when the person made it themselves.</summary>
    public static void ShowPassphrase(IWin32Window owner, string passphrase, string? code, bool made)
    {
        using var f = NewForm("Practice passphrase", 336);
        var heading = new WindowHeading(made ? "Your practice passphrase" : "Your new practice passphrase", "Write it down and keep it like your alarm code. It can't be shown again.", "\uE72E") { Bounds = new Rectangle(16, 12, 528, 56) };
        // Two lines of three, centred, so it reads at a glance.
        var words = passphrase.Split(' ');
        // For "a b c d e f" this shows "a b c" then "d e f"; extra words all go on the second
        // line, and three or fewer leave it empty.
        var show = new TextBox
        {
            Text = string.Join(' ', words.Take(3)) + "\r\n" + string.Join(' ', words.Skip(3)),
            Multiline = true,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = Look.Soft,
            Font = new Font("Segoe UI", 17f, FontStyle.Bold),
            TextAlign = HorizontalAlignment.Center,
            Bounds = new Rectangle(16, 80, 528, 72),
            AccessibleName = "Practice passphrase",
        };
        // The approval sentence is added only when the person made the passphrase, not when it was
        // changed.
        var why = new Label
        {
            Bounds = new Rectangle(16, 166, 528, 60),
            ForeColor = Look.Slate,
            Text = "Each person enters it once on their PC. ZensaVik never keeps it, so if it's lost an Owner resets it on the portal."
                   + (made ? "\nAn Owner then approves it once on the portal (Practice details)." : ""),
        };
        var tick = new CheckBox
        {
            Text = "I've written it down",
            Bounds = new Rectangle(16, 236, 528, 26),
        };
        // Done starts disabled and is enabled only while the box is ticked, through the handler
        // below.
        var ok = new PillButton("&Done", primary: true)
        {
            Bounds = new Rectangle(444, 286, 100, 34),
            Enabled = false,
            DialogResult = DialogResult.OK,
        };
        tick.CheckedChanged += (s, e) => ok.Enabled = tick.Checked;
        f.Controls.AddRange(new Control[] { heading, show, why, tick, ok });
        f.AcceptButton = ok;
        // Done sets DialogResult to OK, so it skips the question; choosing Close in the question
        // lets the window shut, and Go back cancels the close.
        f.FormClosing += (s, e) =>
        {
            // No Cancel on this window, so a user close before the box is ticked asks first.
            if (!tick.Checked && e.CloseReason == CloseReason.UserClosing && f.DialogResult != DialogResult.OK)
                e.Cancel = !Ask.Show(f, "\uE7BA", "Close without writing it down?",
                    "It can't be shown again.", "Close", "Go back");
        };
        f.ShowDialog(owner);
    }

    /// <summary>Changes the practice passphrase. Everyone re-enters the new one once; other practices carry on.</summary>
    public static async Task ChangeAsync(IWin32Window owner, CloudClient cloud)
    {
        // Null means the person cancelled or left the box blank, so nothing is sent.
        var current = TextPrompt(owner, "Change practice passphrase",
            "Enter the current passphrase (6 words). Everyone then enters the new one once; other practices carry on as before.");
        if (current == null) return;
        try
        {
            // The current passphrase goes up as typed, lowercased by TextPrompt, without the local
            // format check EnterAsync does.
            var words = await cloud.ChangePassphraseAsync(current, CancellationToken.None);
            ShowPassphrase(owner, words, cloud.OwnPracticeCode, made: false);
        }
        catch (Exception ex) when (ex is PracticeKeyException or CloudException or HttpRequestException)
        {
            // A rejected current passphrase arrives as a PracticeKeyException and is shown once;
            // there is no retry loop here.
            MessageBox.Show(owner, ex.Message, "ZensaVik", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>Checks the number behind a practice against the number their phone reads, in person or on a call. Reads out the number this PC expects, so a mismatch means someone's PC isn't right.</summary>
    public static string? AskCode(IWin32Window owner, PracticeCodeCheck check, string? ownCode)
    {
        // A changed key takes precedence over a registry problem, which takes precedence over not
        // yet approved; this PC's code is added only when it is known.
        var line = (check.Changed
            ? $"{check.Name}'s practice key has changed. Call them on a number you already know (not one from this request) and ask for their practice code."
            : check.RegistryProblem
                ? $"ZensaVik couldn't check {check.Name} in its registry on this PC. Call them on a number you already know (not one from this request) and ask for their practice code."
                : $"{check.Name} isn't approved in the ZensaVik registry yet. Call them on a number you already know (not one from this request) and ask for their practice code.")
            + (ownCode == null ? "" : $" Read them yours: {ownCode}.");
        // The code box uses Consolas and upper case; the typed code, or null, goes back to the
        // caller, which makes the comparison.
        return TextPrompt(owner, "Check their practice code", line, "Their practice code", "&Check", code: true);
    }

    /// <summary>The practices this PC trusts, and the number behind each. Where an Owner checks a practice by phone, and where it's reset.</summary>
    public static void ShowPracticeKey(IWin32Window owner, CloudClient cloud)
    {
        using var f = NewForm("Practice key", 470);
        // NewForm fixes the width at 560, so it is widened here to fit the 608-wide cards.
        f.ClientSize = new Size(640, 470);
        var heading = new WindowHeading("Practice key", "Your practice code, and the practices this PC trusts", "\uEA18") { Bounds = new Rectangle(16, 12, 600, 56) };
        f.Controls.Add(heading);

        // Top is the running vertical position; the warning card pushes the list down by 76, so
        // the list is 470 - 80 - 60 = 330 tall without a warning and 470 - 156 - 60 = 254 with
        // one.
        int top = 80;
        var trouble = cloud.RegistryWarning;
        if (trouble != null)
        {
            var warn = new Card { Bounds = new Rectangle(16, top, 608, 64), Fill = Look.WarnTint, Border = Look.Warn };
            warn.Controls.Add(new Label { Text = "\uE7BA", Font = Look.Icons(16), ForeColor = Look.Warn, Bounds = new Rectangle(12, 16, 32, 32), TextAlign = ContentAlignment.MiddleCenter });
            warn.Controls.Add(new Label { Text = trouble, ForeColor = Look.WarnInk, Bounds = new Rectangle(52, 8, 544, 48), TextAlign = ContentAlignment.MiddleLeft });
            f.Controls.Add(warn);
            top += 76;
        }

        var list = new CardList { Bounds = new Rectangle(16, top, 608, 470 - top - 60), BackColor = Color.White, AccessibleName = "Practice keys" };
        var done = new PillButton("Close") { Bounds = new Rectangle(524, 424, 100, 34), DialogResult = DialogResult.Cancel };
        f.Controls.AddRange(new Control[] { list, done });
        f.CancelButton = done;

        // Rebuilds the whole list from the cloud each time; it is called on open and after every
        // card action, so statuses shown after a change or check are current.
        void Load()
        {
            list.Items.Clear();
            var ownCode = cloud.OwnPracticeCode;
            if (ownCode != null)
                list.Items.Add(new CardItem
                {
                    Title = "Your practice",
                    Line = $"Practice code {ownCode}  ·  read it out if another practice calls",
                    Status = "Yours", Tone = Tone.Blue,
                    Action = "Change passphrase", Tag = "own",
                });
            // The status prefers a phone check over a registry entry over plain trust, and either
            // of the first two shows green; a phone-checked practice gets empty action text.
            foreach (var (p, theirCode) in cloud.TrustedPractices())
                list.Items.Add(new CardItem
                {
                    Title = p.Name,
                    Line = $"Practice code {theirCode ?? "unknown"}  ·  since {p.FirstSeen.ToLocalTime():d MMM yyyy}",
                    Status = p.CheckedByPhone ? "Checked by phone" : p.FromRegistry ? "From the registry" : "Trusted",
                    Tone = p.CheckedByPhone || p.FromRegistry ? Tone.Green : Tone.Neutral,
                    Action = p.CheckedByPhone ? "" : "Check by phone",
                    Tag = p,
                });
            // The placeholder appears only when there is neither an own code nor any trusted
            // practice, and it has no Tag.
            if (list.Items.Count == 0)
                list.Items.Add(new CardItem { Title = "No practices yet", Line = "Practices you send records to or get requests from show here.", Muted = true });
        }

        list.ActionClicked += async item =>
        {
            // Only the own-practice card carries the string tag "own"; any other tag that isn't a
            // PracticePin is ignored.
            if (item.Tag is string s && s == "own") { await ChangeAsync(f, cloud); Load(); return; }
            if (item.Tag is not PracticePin p) return;
            var check = TextPrompt(f, "Check by phone",
                $"Call {p.Name} on a number you already know and ask for their practice code.",
                "Their practice code", "&Check", code: true);
            if (check == null) return;
            // The check runs synchronously; a CloudException is shown as a warning, and the list
            // is reloaded either way.
            try { cloud.ConfirmTrustedByPhone(p.OrganisationId, check); }
            catch (CloudException ex) { MessageBox.Show(f, ex.Message, "ZensaVik", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            Load();
        };

        Load();
        f.ShowDialog(owner);
    }

    /// <summary>
    /// The shared one-box prompt; code switches it between an uppercase code entry and a lowercase
    /// passphrase entry.
    /// </summary>
    private static string? TextPrompt(IWin32Window owner, string title, string line,
        string boxName = "Passphrase", string yes = "&Continue", bool code = false)
    {
        using var f = NewForm(title, 210);
        var label = new Label { Text = line, Bounds = new Rectangle(16, 14, 528, 70) };
        var box = new TextBox
        {
            Bounds = new Rectangle(16, 90, 528, 30),
            Font = new Font(code ? "Consolas" : "Segoe UI", 13f),
            CharacterCasing = code ? CharacterCasing.Upper : CharacterCasing.Lower,
            AccessibleName = boxName,
        };
        var ok = new PillButton(yes, primary: true) { Bounds = new Rectangle(340, 162, 100, 34), DialogResult = DialogResult.OK };
        var cancel = new PillButton("Not now") { Bounds = new Rectangle(448, 162, 96, 34), DialogResult = DialogResult.Cancel };
        f.Controls.AddRange(new Control[] { label, box, ok, cancel });
        f.AcceptButton = ok;
        f.CancelButton = cancel;
        // Returns the untrimmed text only when OK was chosen and something other than spaces was
        // typed; "  abc " comes back as is, while a box of only spaces gives null.
        return f.ShowDialog(owner) == DialogResult.OK && box.Text.Trim().Length > 0 ? box.Text : null;
    }
}
