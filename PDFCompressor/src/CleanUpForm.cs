/*
 * Scans for leftover copies and records transfers, shows each as a card the user can mark to keep,
 * and after a confirmation hands the rest to DataHygiene.CleanUp on a background task. Shown
 * starts LoadAsync, which calls ScanAsync and then Fill. Fill rebuilds every card from items and
 * the keep set, and Count then updates the Clean up button. CleanAsync cleans every item not in
 * keep, drops what was removed from items, and stores a summary in Result.
 */
using ZensaVik.Core;
using ZensaVik.Platform.Windows;
using UI = System.Windows.Forms;

namespace PDFCompressor;

/// <summary>
/// Clean up files lists the copies ZensaVik left on this computer after a send, the printed copies and the
/// records transfers the server reports as finished. Any of them can be kept; after a confirmation the rest
/// are deleted for good, not to the Recycle Bin. The rules live in <see cref="DataHygiene"/>.
/// </summary>
internal sealed class CleanUpForm : UI.Form
{
    private readonly CloudClient cloud;
    private readonly KeptOriginalsStore kept;
    /// <summary>
    /// The same instance serves both the scan and the clean-up, so both go through one file-system
    /// view.
    /// </summary>
    private readonly IOriginalFileSystem disk = new WindowsOriginalFiles();

    private readonly WindowHeading heading = new("Clean up files to reduce your exposure in a breach", "Check each one is in your practice software first. Clean up deletes it for good, not to the Recycle Bin.", "\uE74D");
    private readonly CardList list = new();
    private readonly UI.Label lblNothing = new()
    {
        AutoSize = false,
        TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
        ForeColor = Look.Muted,
        BackColor = System.Drawing.Color.White,
        Visible = false,
    };
    private readonly UI.Label lblStatus = new() { AutoSize = false };
    private readonly PillButton btnClean = new("&Clean up", primary: true, glyph: "\uE74D");
    private readonly PillButton btnClose = new("Close");
    private readonly UI.ContextMenuStrip more = new() { ShowImageMargin = false };

    /// <summary>
    /// Items the user chose to keep. Everything in items that is not in this set is what Clean up
    /// deletes, and Fill and Count both read it.
    /// </summary>
    private readonly HashSet<HygieneItem> keep = [];
    /// <summary>
    /// Starts empty, so Count finds nothing and the button stays disabled until the scan finishes.
    /// A load or a finished clean replaces the whole list.
    /// </summary>
    private IReadOnlyList<HygieneItem> items = [];

    /// <summary>
    /// Stays null until a clean-up finishes, then holds DataHygiene's summary of it.
    /// </summary>
    public string? Result { get; private set; }

    public CleanUpForm(CloudClient c, KeptOriginalsStore keptOriginals)
    {
        cloud = c;
        kept = keptOriginals;
        Text = "Clean up files";
        // If the icon can't be read, the dialog still opens with the default icon.
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(UI.Application.ExecutablePath); } catch { }

        Font = new System.Drawing.Font("Segoe UI", 9.5f);
        AutoScaleMode = UI.AutoScaleMode.Dpi;
        FormBorderStyle = UI.FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = UI.FormStartPosition.CenterParent;
        BackColor = System.Drawing.Color.White;
        ClientSize = new System.Drawing.Size(700, 560);

        heading.Bounds = new System.Drawing.Rectangle(20, 16, 660, 60);
        list.SetBounds(20, 90, 660, 390);
        list.BackColor = System.Drawing.Color.White;
        list.AccessibleName = "Files to clean up";

        lblNothing.SetBounds(40, 240, 620, 48);
        lblNothing.Text = "Looking for files...";
        lblStatus.SetBounds(20, 492, 640, 22);

        foreach (PillButton b in new[] { btnClean, btnClose })
        {
            b.Height = 34;
            b.FitWidth(90);
        }
        btnClose.DialogResult = UI.DialogResult.Cancel;
        btnClean.Enabled = false;
        Place();

        Controls.AddRange(new UI.Control[] { heading, lblNothing, list, lblStatus, btnClean, btnClose });
        // The label sits inside the list's bounds, so it must be on top to be seen.
        lblNothing.BringToFront();

        CancelButton = btnClose;
        // Enter still goes through the confirmation in CleanAsync before anything is deleted.
        AcceptButton = btnClean;

        list.ActionClicked += item => Toggle(item);
        list.MoreClicked += (item, at) =>
        {
            HygieneItem first = (HygieneItem)item.Tag;
            more.Items.Clear();
            // The menu is rebuilt on every click. Open and Show in folder use the item's first
            // path that still exists and appear only if there is one.
            string? present = first.Paths.FirstOrDefault(File.Exists);
            if (present is not null)
            {
                more.Items.Add("&Open", null, (_, _) => Run(() => Shell.OpenFile(present)));
                more.Items.Add("&Show in folder", null, (_, _) => Run(() => Shell.ShowInFolder(present)));
            }
            more.Items.Add(keep.Contains(first) ? "Clean &up" : "&Keep", null, (_, _) => Toggle(item));
            more.Show(list, at);
        };
        btnClean.Click += async (_, _) => await CleanAsync();
        Load += (_, _) => GuideForm.FitToScreen(this);
        // Scanning on Shown lets the window appear with "Looking for files..." before the slow
        // scan starts.
        Shown += async (_, _) => await LoadAsync();
    }

    private void Place()
    {
        // Close's right edge is at 680, matching the list's right edge (20 + 660), and Clean up
        // sits 8 pixels to its left. Count calls this again because FitWidth changes the button's
        // width.
        btnClose.Location = new System.Drawing.Point(680 - btnClose.Width, 516);
        btnClean.Location = new System.Drawing.Point(btnClose.Left - 8 - btnClean.Width, 516);
    }

    private void Run(System.Action a)
    {
        // A failed Open or Show in folder shows its message in the status line and is not rethrown
        // from the menu click.
        try { a(); }
        catch (System.Exception e) { Status(e.Message, problem: true); }
    }

    /// <summary>The folders this looks in for what ZensaVik put where.</summary>
    public static HygieneFolders Folders =>
        new(WindowsPlatform.ReceivedFiles.Folder, RecordsWizardForm.RecordsFolder);

    /// <summary>
    /// Everything the clean-up window would find. When some local records transfers are not cleaned yet and
    /// the account is licensed, the server is asked which of them are finished.
    /// </summary>
    public static async Task<HygieneScan> ScanAsync(CloudClient cloud, KeptOriginalsStore kept, IOriginalFileSystem disk)
    {
        var transfers = cloud.RecordsTransfers?.Load() ?? [];
        ISet<Guid>? finished = null;
        // The server is asked only when some transfer is not yet cleaned and there is a licence.
        // Otherwise finished stays null when it is passed to Find.
        if (transfers.Any(t => !t.CleanedAt.HasValue) && cloud.Licence is not null)
        {
            try
            {
                var summaries = await Task.Run(() => cloud.RecordsTransferListAsync(CancellationToken.None));
                finished = DataHygiene.Finished(summaries);
            }
            catch (Exception e) when (e is CloudException or HttpRequestException or System.Security.Cryptography.CryptographicException)
            {
                // A network, cloud or cryptography failure is logged, and the scan goes on with
                // finished left null.
                Diag.Warn("Clean up files couldn't read the records transfers", e);
            }
        }
        var folders = WindowsInstall.Folders;
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        List<(string Path, string Place)> known = [(folders.Desktop, "Desktop"), (folders.Documents, "Documents")];
        // Downloads is added only when the user profile path is known.
        if (profile.Length > 0) known.Add((System.IO.Path.Combine(profile, "Downloads"), "Downloads"));
        var keptNow = kept.Load();
        var scan = await Task.Run(() =>
            DataHygiene.Find(Folders, transfers, finished, keptNow, disk, [folders.PrintedFolder, folders.UserData], known));
        // Entries the scan reports as stale are dropped from the kept store.
        if (scan.Stale.Count > 0) kept.Remove(scan.Stale.Select(s => s.Path));
        return scan;
    }

    private async Task LoadAsync()
    {
        UseWaitCursor = true;
        try
        {
            items = (await ScanAsync(cloud, kept, disk)).Items;
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        {
            Diag.Warn("Clean up files couldn't look for files", e);
            items = [];
            // Only I/O and access errors are caught here. The list is shown empty with the reason
            // in the status line.
            Status("ZensaVik couldn't look for files: " + e.Message, problem: true);
        }
        finally
        {
            UseWaitCursor = false;
        }
        // Also runs after a failure, so the empty-list label appears.
        Fill();
    }

    private void Fill()
    {
        // One timestamp serves every card, so their time lines agree.
        var now = DateTime.UtcNow;
        list.BeginUpdate();
        list.Items.Clear();
        foreach (HygieneItem h in items)
        {
            bool ticked = keep.Contains(h);
            list.Items.Add(new CardItem
            {
                Title = h.Name,
                Line = h.Line(now),
                Tag = h,
                Muted = ticked,
                Status = ticked ? "Keep" : h.KindText,
                Tone = h.Kind == HygieneKind.Received ? Tone.Warn
                     : h.Kind == HygieneKind.Original ? Tone.Neutral
                     : Tone.Info,
                Action = ticked ? "Clean &up" : "&Keep",
            });
        }
        list.EndUpdate();
        lblNothing.Text = "Nothing to clean up.";
        lblNothing.Visible = items.Count == 0;
        Count();
    }

    private void Toggle(CardItem item)
    {
        HygieneItem h = (HygieneItem)item.Tag!;
        // Remove returns false when the item was not kept, so one line flips keep and clean-up.
        if (!keep.Remove(h)) keep.Add(h);
        // Fill clears the list and loses the selection. The index is restored, and it stays valid
        // because a toggle never changes the number of cards.
        int position = list.SelectedIndex;
        Fill();
        if (position >= 0 && position < list.Items.Count) list.SelectedIndex = position;
    }

    private void Count()
    {
        // Counts files, not cards. Two unkept items with 3 and 1 files give "Clean up 4 files",
        // and a single one-file item gives "Clean up 1 file".
        int n = items.Where(h => !keep.Contains(h)).Sum(h => h.Files);
        btnClean.Text = n == 0 ? "&Clean up" : $"&Clean up {n} file{(n == 1 ? "" : "s")}";
        btnClean.FitWidth(90);
        btnClean.Enabled = n > 0;
        Place();
    }

    private async Task CleanAsync()
    {
        // A snapshot taken before the await, so a card toggled during the clean-up doesn't change
        // what gets deleted.
        List<HygieneItem> chosen = items.Where(h => !keep.Contains(h)).ToList();
        if (chosen.Count == 0) return;
        int n = chosen.Sum(h => h.Files);
        if (!Ask.Show(this, "\uE74D", $"Delete {n} file{(n == 1 ? "" : "s")} for good?",
                "They're deleted for good. They don't go to the Recycle Bin and can't be restored.",
                "Delete for good", "Cancel"))
            return;

        // Disabling both buttons stops the dialog from being closed or cleaned twice from its
        // buttons while the work runs.
        btnClean.Enabled = btnClose.Enabled = false;
        UseWaitCursor = true;
        IReadOnlyList<HygieneOutcome> gone;
        try
        {
            // Folders and roots are read on the UI thread before the background task starts.
            var folders = Folders;
            var roots = folders.Roots;
            var deleter = new WindowsOriginalDeleter();
            gone = await Task.Run(() => DataHygiene.CleanUp(chosen, folders, id =>
            {
                var transfer = cloud.RecordsTransfers?.Find(id);
                // Maps a transfer id to its stored transfer. The callback returns null when the
                // transfer isn't found.
                return transfer is null ? null : cloud.CleanUpTransfer(transfer, roots);
            }, disk, deleter));
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or CloudException)
        {
            // Items are left unchanged, so Count re-enables Clean up and the user can try again.
            Status(e.Message, problem: true);
            btnClose.Enabled = true;
            Count();
            return;
        }
        finally
        {
            UseWaitCursor = false;
        }

        // Only Original items that were actually removed have their original path dropped from the
        // kept store.
        kept.Remove(gone.Where(o => o.Removed && o.Item.Kind == HygieneKind.Original).Select(o => o.Item.Original!.Path));
        Diag.Info(DataHygiene.LogLine(gone));
        Result = DataHygiene.Summary(gone);
        var stayed = gone.Where(o => !o.Removed).Select(o => o.Item).ToHashSet();
        // What remains is what the user kept plus what failed to be removed. Everything that was
        // removed drops off the list.
        items = items.Where(h => keep.Contains(h) || stayed.Contains(h)).ToList();
        // The heading says "Cleaned up" only if at least one item was removed.
        heading.Text = gone.Any(o => o.Removed) ? "Cleaned up" : "Clean up files to reduce your exposure in a breach";
        heading.Line = Result;
        Fill();
        // Overrides the "Nothing to clean up." text that Fill just set.
        if (items.Count == 0) lblNothing.Text = "Nothing left to clean up.";
        btnClose.Enabled = true;
        btnClose.Focus();
        // Nothing is left to confirm, so Enter now closes the dialog.
        AcceptButton = btnClose;
    }

    private void Status(string text, bool problem)
    {
        lblStatus.Text = text;
        lblStatus.ForeColor = problem ? Look.WarnInk : Look.Slate;
    }
}
