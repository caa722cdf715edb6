/*
 * Helper objects for the main window. PageBuilder builds hidden pages and start tiles and centres
 * the drop card's parts. TrayHandlers sends tray, notification and window events back into the
 * form. ActivityFetch loads transfers and requests from the cloud since a given time, and
 * ActivityMerge joins them with the current activity list. Each helper starts with its fields set
 * to null! and depends on the caller assigning them before use; the tray, settings and cloud
 * client all belong to the form.
 */
using ZensaVik.Core;
using ZensaVik.Contracts;

namespace PDFCompressor;

internal sealed partial class MainForm : Form
{
    private sealed partial class PageBuilder
    {
        public MainForm form = null!;
        public Panel content = null!, pStart = null!, pDone = null!;
        public Card drop = null!;
        public Control[] dropParts = null!;

        /// <summary>Adds a hidden page with its heading, and an info tip beside it when one is given.</summary>
        internal Panel AddPage(int i, string title, string? tip = null)
        {
            var page = new Panel { Dock = DockStyle.Fill, Visible = false };
            var heading = new Label { Text = title, Location = new Point(0, 0), AutoSize = true, Font = Look.Heading, ForeColor = Look.Navy };
            page.Controls.Add(heading);
            if (tip != null)
                page.Controls.Add(new InfoTip(tip, "About this step") { Location = new Point(heading.PreferredWidth + 6, 7) });
            content.Controls.Add(page);
            // Stores the page at slot i of form.pages, replacing any page already in that slot.
            form.pages[i] = page;
            return page;
        }

        /// <summary>Centres the drop card's parts side by side, both ways.</summary>
        internal void CentreDropParts(object? sender, LayoutEventArgs e)
        {
            const int gap = 11;
            // Starts the row so that its total width, including the gaps, is centred. For example,
            // a width of 400 with parts of 100 and 120 gives (400-220-11)/2 = 84, which places the
            // parts at 84 and 195.
            var x = (drop.ClientSize.Width - dropParts.Sum(c => c.Width) - gap * (dropParts.Length - 1)) / 2;
            foreach (var part in dropParts)
            {
                // Each part is centred vertically on its own height, so parts of different heights
                // still share one middle line.
                part.Location = new Point(x, (drop.ClientSize.Height - part.Height) / 2);
                x += part.Width + gap;
            }
        }

        internal StartTile AddTile(string text, string glyph, int tab, Action open)
        {
            var tile = new StartTile { Text = text, Glyph = glyph, TabIndex = tab, Size = new Size(354, 100) };
            // The action runs on every click, not just the first.
            tile.Click += (_, _) => open();
            pStart.Controls.Add(tile);
            return tile;
        }

        internal void ResetCopyRecord(object? sender, EventArgs e)
        {
            // The button label is reset only while the done page is showing.
            if (pDone.Visible) form.btnCopyRecord.Text = "Copy record";
        }
    }

    private sealed class ReceivedSince
    {
        public MainForm form = null!;
        public DateTime since;

        /// <summary>
        /// When the form has no received records, an empty list is returned instead of null.
        /// </summary>
        internal IReadOnlyList<ReceivedRecord> Files() =>
            form.cloud.ReceivedRecords?.FilesAround(since) ?? Array.Empty<ReceivedRecord>();
    }

    private sealed class TrayHandlers
    {
        public MainForm form = null!;
        public bool listening;
        public string? recordsLink;

        internal void ShowClick(object? sender, EventArgs e) => form.ShowFromTray();

        internal void OpenClick(object? sender, EventArgs e) => form.FromTray(Open);

        internal void Open()
        {
            // The checks short-circuit: CheckLinks runs only if CheckAccess passes, and nothing
            // runs while a send is busy.
            if (form.SendBusy || !form.CheckAccess() || !form.CheckLinks()) return;
            if (form.page == DonePage)
            {
                form.StartAgain();
                return;
            }
            // Pages 0 to 4 reopen where they were; any other page except 7 starts at page 0, as
            // the Send files tile does.
            form.GoTo(form.page <= OptionsPage ? form.page : SubjectPage);
        }

        internal void RequestsClick(object? sender, EventArgs e) => form.FromTray(form.OpenRequest);

        internal void ReceivedClick(object? sender, EventArgs e) => form.FromTray(OpenReceived);

        internal async void OpenReceived()
        {
            await form.OpenReceivedAsync(null);
        }

        internal void CallerCodeClick(object? sender, EventArgs e) => form.FromTray(form.OpenCallerCode);

        internal void ExitClick(object? sender, EventArgs e) => form.ExitFromTray();

        internal void TrayMouseClick(object? sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) form.ShowFromTray();
        }

        internal void BalloonClicked(object? sender, EventArgs e) => form.OpenFromNotification(form.balloonVerb);

        /// <summary>A user's close hides the window to the tray, with a one-time notice that it still runs.</summary>
        internal void Closing(object? sender, FormClosingEventArgs e)
        {
            // The window is hidden only for a user's own close with KeepInTray set; exits and
            // system closes go ahead.
            if (form.exiting || e.CloseReason != CloseReason.UserClosing || !KeepInTray) return;
            e.Cancel = true;
            form.Hide();
            // The flag is saved right away, so later closes hide silently.
            if (!form.settings.TrayTipShown)
            {
                var note = NotificationText.StillRunning;
                // This makes a click on this balloon open the window through OpenFromNotification.
                form.balloonVerb = "open";
                // The balloon requests a timeout of 10000 ms.
                form.tray.ShowBalloonTip(10000, note.Title, note.Body, ToolTipIcon.Info);
                form.settings.TrayTipShown = true;
                form.SaveSettingsQuietly();
            }
        }

        internal void Closed(object? sender, FormClosedEventArgs e)
        {
            form.tray.Visible = false;
            form.tray.Dispose();
            form.printFolderWatcher?.Dispose();
            form.DeleteSentPrints();
        }

        internal void Listen()
        {
            // The flag makes the handler register only once. It is still set when
            // AppStart.Instance is null, so a later call does not try again.
            if (!listening)
            {
                listening = true;
                AppStart.Instance?.Listen(form.OnInstanceMessage);
            }
        }

        internal void Shown(object? sender, EventArgs e) => Listen();

        internal void DeleteStale(object? sender, EventArgs e) => form.DeleteStalePrints();

        /// <summary>
        /// The opening is queued to run on the form's own thread rather than in the raising
        /// context.
        /// </summary>
        internal void ReceivedNotification(object? sender, EventArgs e) => form.BeginInvoke(new Action(OpenReceivedNotification));

        internal void OpenReceivedNotification() => form.OpenFromNotification("received");

        /// <summary>Waits up to ten seconds for the start checks, then opens the records page.</summary>
        internal async void OpenRecordsOut(object? sender, EventArgs e)
        {
            // At most 20 waits of 500 ms, about ten seconds. The records page opens after that
            // whether or not the checks have run.
            for (var tries = 0; tries < 20 && !form.startChecksRun; tries++)
                await Task.Delay(500);
            await form.OpenRecordsOutLinkAsync(recordsLink);
        }
    }

    private sealed class ActivityMerge
    {
        public MainForm form = null!;
        public ActivityJoin.Result result = null!;
        public List<TransferSummary> transfers = null!;
        public List<DocumentRequestSummary> requests = null!;
        public HashSet<Guid> photoIds = null!;
        public Dictionary<Guid, string> photoStates = null!;

        /// <summary>
        /// The full join result is kept in the result field for later reading, while only its items
        /// are returned. The current UTC time is passed in at each call.
        /// </summary>
        internal IEnumerable<ActivityItem> Merge(IReadOnlyList<ActivityItem> now) =>
            (result = ActivityJoin.Merge(now, transfers, requests, DateTime.UtcNow, photoIds, photoStates)).Items;
    }

    private sealed class ActivityFetch
    {
        public DateTime since;
        public ActivityMerge merge = null!;

        /// <summary>
        /// With CancellationToken.None, this fetch cannot be cancelled.
        /// </summary>
        internal Task<List<TransferSummary>> Transfers() =>
            merge.form.cloud.TransfersAsync(since, CancellationToken.None);

        internal Task<List<DocumentRequestSummary>> Requests() =>
            merge.form.cloud.RequestsAsync(false, CancellationToken.None, since);
    }
}
