/*
 * Decides at start whether ZensaVik may open on a shared Windows host, and signs the person in
 * when the host is already set up for them. Run reads the host's set-up marker. With no marker, it
 * clears any activation left in the person's settings and lets start go on. With one, it shows
 * SharedHostStartForm, which signs in through the Microsoft mail account and presents the proof to
 * the cloud. When the cloud returns the key, UserKeyArrived unlocks the data and writes the
 * marker, so later starts take the sign-in path.
 */
using System.Net.Http;
using ZensaVik.Core;
using ZensaVik.Contracts;
using ZensaVik.Platform.Windows;

namespace PDFCompressor;

/// <summary>The shared-host side of ZensaVik: signing the person in on a host that is shared,
/// clearing an activation left from before, and noting the host as set up once the person's key
/// arrives.</summary>
internal static class SharedHostStart
{
    /// <summary>What happens before ZensaVik starts. Not a shared host, or a shared host not yet
    /// set up for this person: starts as usual. Otherwise the sign-in form runs, and the start goes
    /// on only if it ends with OK.</summary>
    internal static bool Run()
    {
        if (!WindowsPlatform.SharedHost) return true;

        var marker = SharedHostMarker.Read(WindowsPlatform.SharedHostMarkerFile);
        if (marker == null)
        {
            Diag.Info("Shared host: ZensaVik isn't set up for this person yet.");
            // This runs on every start until the marker exists; after the first clearing DeviceId
            // is null, so later runs return early without saving.
            ForgetPcActivation();
            return true;
        }
        using var form = new SharedHostStartForm(marker);
        // Only OK lets start continue; Cancel from Close, or closing the window, returns false.
        var opened = form.ShowDialog() == DialogResult.OK;
        if (!opened) Diag.Info("Shared host: closed before signing in.");
        return opened;
    }

    /// <summary>Removes an activation this person's settings held from before the host was treated
    /// as shared. Leaves the settings untouched when there is no activation in them.</summary>
    private static void ForgetPcActivation()
    {
        try
        {
            var s = AppSettings.Load(WindowsPlatform.Paths, WindowsPlatform.Secrets);
            if (s.DeviceId == null) return;
            Diag.Info($"Shared host: cleared this person's earlier activation (device {s.DeviceId}), made before ZensaVik treated this host as shared.");
            // All activation fields are reset together, so no licence, retirement flag or
            // collection deadline is left tied to the dropped device.
            s.DeviceId = null;
            s.LicenceJwt = "";
            s.DeviceRetired = false;
            s.DeviceCollectUntil = 0;
            s.Save();
        }
        catch (Exception ex) { Diag.Warn("Shared host: clearing the earlier activation failed", ex); }
    }

    /// <summary>Unlocks the person's data with the key this exchange returned and writes the
    /// host's set-up note for the organisation.</summary>
    internal static void UserKeyArrived(byte[] key, OrganisationInfo org)
    {
        // Called outside the try, so a failure to unlock reaches the caller instead of being
        // logged here.
        WindowsPlatform.UnlockUserData(key);
        // The first time a host is set up for a person, ZensaVik is made to start with Windows;
        // asking only once, so a person's own change stands.
        try
        {
            // Read before the Write below; once the marker is written, this check would always
            // find one.
            var firstOnThisHost = SharedHostMarker.Read(WindowsPlatform.SharedHostMarkerFile) is null;
            new SharedHostMarker(org.Id, org.Name, DateTimeOffset.UtcNow).Write(WindowsPlatform.SharedHostMarkerFile);
            var startWithWindows = AppStart.StartWithWindows();
            // Switched on only when the setting can be changed, isn't already on and this is the
            // first set-up, so a person who turns it off later isn't overruled.
            if (firstOnThisHost && startWithWindows.Available && !startWithWindows.StartsWithWindows)
            {
                startWithWindows.StartsWithWindows = true;
                Diag.Info("Shared host: set up for this person, so ZensaVik now starts when they sign in.");
            }
        }
        catch (Exception ex) { Diag.Warn("Shared host: saving the set-up note failed", ex); }
    }

    /// <summary>
    /// Adapts WindowsMailAccounts.ProveAsync to ISharedHostSignIn, passing along the settings it
    /// was given, which may be null.
    /// </summary>
    internal sealed class SignIn(AppSettings? settings) : ISharedHostSignIn
    {
        public Task<SharedHostProof> ProveAsync(bool interactive, CancellationToken ct)
            => WindowsMailAccounts.ProveAsync(settings, interactive, ct);
    }
}

/// <summary>The one form a shared host shows at start: it signs the person in at once, and shows
/// a sign-in button only where the account needs one.</summary>
internal sealed class SharedHostStartForm : Form
{
    private readonly SharedHostMarker marker;
    private readonly AppSettings settings;
    private readonly CloudClient cloud;
    private readonly WindowHeading heading;
    private readonly PillButton btnSignIn;
    private readonly PillButton btnClose;

    /// <summary>
    /// Builds the form with the sign-in button hidden; the silent attempt starts once the form is
    /// shown, and the button appears only after a failure.
    /// </summary>
    public SharedHostStartForm(SharedHostMarker marker)
    {
        this.marker = marker;
        settings = AppSettings.Load(WindowsPlatform.Paths, WindowsPlatform.Secrets);

        Load += (_, _) => Modern.Apply(this);
        Text = "ZensaVik";
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Font = new Font("Segoe UI", 9.5f);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        BackColor = Color.White;
        ClientSize = new Size(460, 168);

        heading = new WindowHeading("Opening ZensaVik", "Signing you in...", "\uE72E")
            { Bounds = new Rectangle(20, 16, 420, 84), Font = Font };

        btnSignIn = new PillButton("Sign in with Microsoft", true, "");
        btnClose = new PillButton("Close", false, "");
        btnSignIn.FitWidth(170);
        btnClose.FitWidth(90);
        // The sign-in button is right-aligned with a 20-pixel margin (440 of 460), and Close sits
        // 8 pixels to its left.
        btnSignIn.SetBounds(440 - btnSignIn.Width, 118, btnSignIn.Width, 34);
        btnClose.SetBounds(btnSignIn.Left - 8 - btnClose.Width, 118, btnClose.Width, 34);
        btnSignIn.Visible = false;
        btnClose.DialogResult = DialogResult.Cancel;
        Controls.AddRange(new Control[] { heading, btnSignIn, btnClose });
        CancelButton = btnClose;

        // ToString(3) gives a three-part version such as 1.4.2. UserKeyArrived is hooked here, so
        // a key the cloud returns during StartSharedAsync unlocks the data and writes the marker.
        cloud = new CloudClient(settings, WindowsPlatform.DeviceKeys,
            typeof(MainForm).Assembly.GetName().Version!.ToString(3),
            Environment.OSVersion.Version.ToString())
        {
            UserKeyArrived = SharedHostStart.UserKeyArrived
        };

        // Sign-in windows parent to this form; set it once the handle exists.
        HandleCreated += (_, _) => { WindowsBroker.Owner = Handle; WindowsBroker.UiContext = System.Threading.SynchronizationContext.Current; };
        // The button always retries interactively, whatever label Show gave it.
        btnSignIn.Click += async (_, _) => await StartAsync(interactive: true);
        // The first attempt is silent and starts when the form is first shown, so the window is
        // visible while it runs.
        Shown += async (_, _) => await StartAsync(interactive: false);
        Ui.Enlarge(this);
    }

    /// <summary>Signs into the host's mail account and presents the proof.
    /// Silent first, unless the person asked this time; a failure shows the sign-in button,
    /// which retries.</summary>
    private async Task StartAsync(bool interactive)
    {
        btnSignIn.Visible = false;
        heading.Text = "Opening ZensaVik";
        heading.Line = interactive ? "Sign in with Microsoft in the window that opens." : "Signing you in...";
        try
        {
            var proof = await WindowsMailAccounts.ProveAsync(settings, interactive, CancellationToken.None);
            heading.Line = "Opening your saved data...";
            await cloud.StartSharedAsync(proof, marker.OrganisationId, Environment.MachineName, CancellationToken.None);
            Diag.Info("Shared host: signed in and started on this host.");
            DialogResult = DialogResult.OK;
        }
        catch (MailSendException ex)
        {
            Diag.Info("Shared host: sign-in needed (" + ex.Message + ").");
            // A silent failure gets a general line, since the person didn't ask to sign in; an
            // interactive one shows what went wrong.
            Show("Sign in to open ZensaVik", interactive
                ? ex.Message
                : "Your saved data opens once Microsoft confirms it's you.", "Sign in with Microsoft");
        }
        catch (CloudException ex) when (ex.Code == "not_set_up")
        {
            // No seat for this person any more: drop the set-up note and start as not set up.
            SharedHostMarker.Delete(WindowsPlatform.SharedHostMarkerFile);
            Diag.Warn("Shared host: no seat for this person any more (not_set_up); starting as not set up.");
            // OK here still lets start continue; with the marker gone, the next start takes the
            // not-set-up path in Run.
            DialogResult = DialogResult.OK;
        }
        catch (CloudException ex) when (ex.Code == "sign_in") { Show("Sign in to open ZensaVik", ex.Message, "Sign in with Microsoft"); }
        catch (Exception ex) when (ex is CloudException or HttpRequestException or TaskCanceledException)
        {
            // The filtered catches above take not_set_up and sign_in first; any other
            // CloudException, network error or cancellation ends here.
            Diag.Warn("Shared host: starting failed", ex);
            // Cloud errors carry their own message; network failures and cancellations get a fixed
            // one.
            Show("Can't open ZensaVik", ex is CloudException ? ex.Message : "ZensaVik can't be reached. Check the internet connection.", "Try again");
        }
    }

    private void Show(string title, string line, string button)
    {
        heading.Text = title;
        heading.Line = line;
        btnSignIn.Text = button;
        btnSignIn.FitWidth(170);
        // Re-aligned to the right edge after FitWidth, since a new label can change the width.
        btnSignIn.SetBounds(ClientSize.Width - 20 - btnSignIn.Width, btnSignIn.Top, btnSignIn.Width, btnSignIn.Height);
        btnSignIn.Visible = true;
        // Making it the accept button and focusing it lets Enter retry straight away.
        AcceptButton = btnSignIn;
        btnSignIn.Focus();
    }
}
