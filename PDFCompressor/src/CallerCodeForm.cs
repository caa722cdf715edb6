/*
 * Looks up a spoken reference in the cloud and lets staff hand over a code for it. FindAsync
 * parses the typed text and runs CloudClient.LookupCallerAsync off the UI thread. It fills the
 * details from CallerCode.Lines and enables giving only when CallerCode.NoCode returns null,
 * keeping the result in found. Any edit to the reference drops found and disables giving, so Give
 * acts only on the lookup currently shown. GiveAsync opens GiveCodeForm for that transfer, then
 * repeats the lookup so the details show the cloud's state afterwards.
 */
using ZensaVik.Contracts;
using ZensaVik.Core;

namespace PDFCompressor;

// A caller reads out a reference. This looks it up by the exact code, shows what
// is known about it, and hands over a code when one may be given.
internal sealed class CallerCodeForm : Form
{
    private readonly CloudClient cloud;
    /// <summary>
    /// Reads this PC's own record of a transfer. It is called only through SafeLocal, and only when
    /// the cloud says the transfer came from this PC.
    /// </summary>
    private readonly Func<Guid, CallerLocal?>? localOf;
    private readonly string subjectLabel;
    private readonly string staffName;
    /// <summary>
    /// Handed to GiveCodeForm only for transfers sent from this PC; for any other transfer null is
    /// passed instead.
    /// </summary>
    private readonly SentLinkStore? store;

    private readonly TextBox txtReference = new();
    private readonly Button btnFind = new PillButton();
    private readonly Button btnGiveCode = new PillButton();
    private readonly Button btnClose = new PillButton();
    private readonly Label lblDetails = new();
    private readonly Label lblStatus = new();

    /// <summary>
    /// The last successful lookup. It is null until a find succeeds, and reset when the reference
    /// is edited or the cloud refuses. GiveAsync does nothing while it is null.
    /// </summary>
    private CallerLookup? found;

    public CallerCodeForm(CloudClient c, Func<Guid, CallerLocal?> localOf, string subjectLabel,
                          string staff, SentLinkStore store)
    {
        // Both Load handlers run in the order they were added: the heading first, then Apply.
        Load += (_, _) => Modern.Heading(this, "\uE717", null);
        Load += (_, _) => Modern.Apply(this);
        cloud = c; this.localOf = localOf; this.subjectLabel = subjectLabel;
        staffName = staff; this.store = store;

        Text = "Code by phone";
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Font = new System.Drawing.Font("Segoe UI", 9.5f);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = System.Drawing.Color.White;
        ClientSize = new System.Drawing.Size(480, 380);

        Controls.Add(new Label
        {
            Text = "Code by phone", Location = new System.Drawing.Point(18, 14), Size = new System.Drawing.Size(444, 24),
            Font = new System.Drawing.Font("Segoe UI", 12, System.Drawing.FontStyle.Bold),
            ForeColor = Look.Navy, UseMnemonic = false
        });
        var prompt = new Label
        {
            Text = "Type the reference they read out. It looks like SR-7KQ4-M2.", Location = new System.Drawing.Point(18, 46), Size = new System.Drawing.Size(444, 22),
            ForeColor = Look.Ink, UseMnemonic = false
        };

        txtReference.SetBounds(18, 72, 200, 28);
        txtReference.Font = new System.Drawing.Font("Consolas", 12);
        // Letters become capitals as they are typed, and at most 20 characters are accepted.
        txtReference.MaxLength = 20; txtReference.CharacterCasing = CharacterCasing.Upper;
        txtReference.AccessibleName = "Reference";
        btnFind.Text = "Find"; btnFind.SetBounds(226, 71, 90, 30);
        btnFind.Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold);

        lblDetails.SetBounds(18, 114, 444, 160);
        lblDetails.ForeColor = Look.Ink;
        lblDetails.UseMnemonic = false;
        lblStatus.SetBounds(18, 278, 444, 44);
        lblStatus.ForeColor = Look.WarnInk;

        btnGiveCode.Text = "Give them a code...";
        btnGiveCode.SetBounds(232, 332, 150, 34);
        btnGiveCode.Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold);
        btnGiveCode.FlatStyle = FlatStyle.Flat; btnGiveCode.FlatAppearance.BorderSize = 0;
        btnGiveCode.ForeColor = System.Drawing.Color.White;

        btnClose.Text = "Close"; btnClose.SetBounds(390, 332, 72, 34);
        btnClose.DialogResult = DialogResult.Cancel;

        Controls.AddRange(new Control[] { prompt, txtReference, btnFind, lblDetails, lblStatus, btnGiveCode, btnClose });
        AcceptButton = btnFind; CancelButton = btnClose;

        // Giving starts disabled and grey, and Enter starts out as Find.
        ShowGive(false);

        // Dropping the result on any edit stops a code being given against text that no longer
        // matches the details. The status line clears on every keystroke.
        txtReference.TextChanged += (_, _) =>
        {
            if (found != null) { found = null; lblDetails.Text = ""; ShowGive(false); }
            lblStatus.Text = "";
        };
        btnFind.Click += async (_, _) => await FindAsync();
        btnGiveCode.Click += async (_, _) => await GiveAsync();
    }

    private void ShowGive(bool on)
    {
        btnGiveCode.Enabled = on;
        btnGiveCode.BackColor = on ? Look.Accent : System.Drawing.Color.Silver;
        // Enter means "find it" until there's something to give.
        AcceptButton = on ? btnGiveCode : btnFind;
    }

    private async Task FindAsync()
    {
        // A null from CallerCode.Parse means the text isn't a reference, and nothing is sent to
        // the cloud.
        string? reference = CallerCode.Parse(txtReference.Text);
        if (reference == null)
        {
            lblStatus.ForeColor = Look.WarnInk;
            lblStatus.Text = "That isn't a reference. It looks like SR-7KQ4-M2.";
            txtReference.Focus();
            return;
        }

        btnFind.Enabled = false;
        lblStatus.ForeColor = Look.Slate;
        lblStatus.Text = "Looking it up...";

        try
        {
            // The lookup runs on the thread pool with no cancellation. The await resumes on the UI
            // thread, so the controls below are updated from there.
            var lookup = await Task.Run(() => cloud.LookupCallerAsync(reference, CancellationToken.None));
            if (CallerCode.Parse(txtReference.Text) != reference) return;
            found = lookup;

            // Local details are read only for transfers this PC sent. For any other transfer,
            // Lines gets null and works from the cloud data alone.
            CallerLocal? local = lookup.FromThisPc ? SafeLocal(lookup.TransferId) : null;
            lblDetails.Text = lookup.Reference + Environment.NewLine +
                string.Join(Environment.NewLine, CallerCode.Lines(lookup, DateTime.UtcNow, local, subjectLabel));

            // NoCode returns a reason why no code may be given, or null when one may. Give is
            // enabled exactly when there is no reason.
            string? blocked = CallerCode.NoCode(lookup, DateTime.UtcNow);
            lblStatus.ForeColor = Look.WarnInk;
            lblStatus.Text = blocked ?? "";
            ShowGive(blocked == null);
        }
        catch (CloudException ex)
        {
            // A refusal wipes the earlier result entirely, so Give can't act on a previous lookup.
            found = null;
            lblDetails.Text = "";
            lblStatus.ForeColor = Look.WarnInk;
            lblStatus.Text = CallerCode.Refused(ex);
            ShowGive(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Network failures and timeouts change only the status. found, the details and the
            // Give button stay as they were.
            lblStatus.ForeColor = Look.WarnInk;
            lblStatus.Text = "ZensaVik couldn't be reached. Check the internet connection and try again.";
        }
        finally
        {
            // Find is re-enabled on every path, including exceptions not caught above.
            btnFind.Enabled = true;
        }
    }

    /// <summary>
    /// Returns null when localOf is null or throws one of the listed read errors. Other exceptions
    /// pass on to FindAsync.
    /// </summary>
    private CallerLocal? SafeLocal(Guid transferId)
    {
        // If the PC's own files can't be read, say what can: the code still works.
        try { return localOf?.Invoke(transferId); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        { Diag.Warn("Someone's calling for a code: couldn't read this PC's recent activity", ex); return null; }
    }

    private async Task GiveAsync()
    {
        // Nothing happens until a lookup has succeeded. Enter reaches here only after ShowGive has
        // made Give the accept button.
        if (found == null) return;
        // The lookup is copied to a local first. Resetting the reference text below fires
        // TextChanged, which sets found to null before the refresh runs.
        var lookup = found;
        // store is passed only for transfers from this PC. The dialog is modal and is disposed as
        // soon as it closes.
        using (var dlg = new GiveCodeForm(cloud, lookup.TransferId, "reference " + lookup.Reference,
                                          staffName, lookup.FromThisPc ? store : null,
                                          lookup.CreatedAt, lookup.HasEmail, null))
            dlg.ShowDialog(this);

        // Whichever way that went, show what the cloud says now rather than
        // what it said before they tried.
        txtReference.Text = lookup.Reference;
        await FindAsync();
    }
}
