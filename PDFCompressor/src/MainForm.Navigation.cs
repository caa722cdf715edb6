/*
 * Runs the main window: it lays out the start page, moves between the numbered pages of the send
 * flow, and opens the dialogs for requests, file checks, received files, sent links and codes.
 * Access comes from the cloud licence and the settings. UpdateAccess works it out again and
 * refreshes the start tiles, and CheckAccess calls it before anything is sent, offering activation
 * where it can. GoTo shows one page, sets the stepper and top bar, prepares that page and then
 * calls UpdateNav, which sets the buttons from the page and the busy flags. Next validates a page
 * and moves on, starts the upload at the last step, and steps the sending panel until it is done.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using ZensaVik.Contracts;
using ZensaVik.Core;
using ZensaVik.Crypto;
using ZensaVik.Platform.Windows;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;

namespace PDFCompressor;

/// <summary>The everyday window: a stepper down the left and the page for the current step,
/// with a start page of tiles.</summary>
sealed partial class MainForm : Form
{
    // --- Start page ---------------------------------------------------------
    // Lays out the start page: the tiles in groups down the left, the access notice and
    // the status panel in a column beside them.
    private void LayoutStart()
    {
        Panel panel = pages[StartPage];
        // Nothing is laid out before the start page is ready, or when it is narrower than 460
        // pixels. The depth counter lets one nested call through, for example one caused by
        // resizing during layout, but stops deeper nesting.
        if (!startReady || panel is null || startLayoutDepth > 1 || panel.ClientSize.Width < 460)
        {
            return;
        }
        startLayoutDepth++;
        // Suspending layout lets all the bounds below be applied together. The finally block
        // resumes layout and lowers the depth counter even if a step throws.
        panel.SuspendLayout();
        try
        {
            float previewScale = 1.15f;
            // Every size is the unscaled value times 1.15, truncated. For example, 32 becomes 36,
            // 40 becomes 46, 24 becomes 27 and 170 becomes 195.
            int Scaled(int unscaledHeight) => (int)(unscaledHeight * previewScale);
            // AutoScrollPosition is negative once the panel is scrolled. Adding it to every
            // position keeps the content in place relative to the scrolled view.
            System.Drawing.Point pos = panel.AutoScrollPosition;
            bool replyVisible = settings.Words.HealthGuides;
            bool noticeVisible = access.Notice != null;
            bool pinTipVisible = pinTip is not null && !settings.PinTipShown;
            var tileList = new List<StartTile> { sendTile, requestTile, receivedTile, guideTile };
            if (replyVisible)
            {
                tileList.Add(replyTile);
            }
            tileList.Add(callerTile);
            tileList.Add(revokeTile);
            if (recordsAvailable)
            {
                tileList.Add(recordsTile);
            }
            bool recordsOutVisible = cloud.RecordsOutAvailable;
            if (recordsOutVisible)
            {
                tileList.Add(recordsOutTile);
            }
            if (hygieneFiles > 0)
            {
                tileList.Add(cleanTile);
            }
            bool checkFilesVisible = CheckFilesSector is not null;
            if (checkFilesVisible)
            {
                tileList.Add(checkTile);
            }
            // Tiles that are optional are hidden here when their group leaves them out. Otherwise
            // they would keep their old bounds and show through the new layout.
            checkTile.Visible = checkFilesVisible;
            replyTile.Visible = replyVisible;
            recordsTile.Visible = recordsAvailable;
            recordsOutTile.Visible = recordsOutVisible;
            cleanTile.Visible = hygieneFiles > 0;
            // Groups are referred to by index below: 2 holds transfers and 4 holds tools. Both
            // start empty and only fill when their tiles apply.
            var layoutGroups = new List<(Label Heading, List<StartTile> Tiles)>
            {
                (groupSend, new List<StartTile> { sendTile, requestTile }),
                (groupReceive, new List<StartTile> { receivedTile }),
                (groupTransfers, new List<StartTile>()),
                (groupRecords, new List<StartTile> { revokeTile, callerTile }),
                (groupTools, new List<StartTile>())
            };
            if (recordsAvailable)
            {
                layoutGroups[2].Tiles.Add(recordsTile);
            }
            if (recordsOutVisible)
            {
                layoutGroups[2].Tiles.Add(recordsOutTile);
            }
            if (checkFilesVisible)
            {
                layoutGroups[4].Tiles.Add(checkTile);
            }
            if (replyVisible)
            {
                layoutGroups[4].Tiles.Add(replyTile);
            }
            layoutGroups[4].Tiles.Add(guideTile);
            if (hygieneFiles > 0)
            {
                layoutGroups[4].Tiles.Add(cleanTile);
            }
            // An empty group, such as transfers with neither records tile, is dropped so that its
            // heading is not drawn.
            foreach (var group in layoutGroups) group.Heading.Visible = group.Tiles.Count > 0;
            layoutGroups.RemoveAll(group => group.Tiles.Count == 0);
            int outerPad = Scaled(6);
            int gap = Scaled(4);
            int tileTextWidth = Scaled(16);
            // The tile column is at least 195 pixels wide, and wider if a compact tile needs more.
            // DefaultIfEmpty keeps Max from throwing when there are no tiles.
            int labelWidth = Math.Max(Scaled(170), layoutGroups.SelectMany(group => group.Tiles).Select(tile => tile.CompactWidth()).DefaultIfEmpty().Max());
            int headingHeight = Scaled(24);
            int sectionGap = Scaled(4);
            int tileCount = layoutGroups.Sum(group => group.Tiles.Count);
            int available = panel.ClientSize.Height - outerPad - Scaled(8);
            // If the tiles at 36 pixels each would not fit with full headings, the headings shrink
            // from 27 to 23 pixels.
            if (layoutGroups.Count * (headingHeight + sectionGap) + tileCount * (Scaled(32) + gap) > available)
            {
                headingHeight = Scaled(20);
            }
            // Tile height is the space left after the headings, shared among the tiles and clamped
            // to 32–46 pixels. For example, with 585 pixels available, 4 groups and 6 tiles: (585
            // − 4×31) / 6 − 4 = 72, which is capped at 46.
            int tileHeight = Math.Max(Scaled(28), Math.Min(Scaled(40), (available - layoutGroups.Count * (headingHeight + sectionGap)) / Math.Max(1, tileCount) - gap));
            int contentBottom = outerPad + layoutGroups.Count * (headingHeight + sectionGap) + tileCount * (tileHeight + gap);
            // When the content will be taller than the panel but the scrollbar is not showing yet,
            // its width is held back now. This stops the side column from being overlapped once
            // the scrollbar appears.
            int usable = panel.ClientSize.Width - (contentBottom > panel.ClientSize.Height && !panel.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0);
            startHeading.Location = new System.Drawing.Point(pos.X, pos.Y);
            int listY = outerPad;
            foreach ((Label heading, List<StartTile> members) in layoutGroups)
            {
                heading.SetBounds(pos.X + Scaled(4), pos.Y + listY + Scaled(4), labelWidth, headingHeight - Scaled(4));
                listY += headingHeight + sectionGap;
                foreach (StartTile tile in members)
                {
                    tile.Compact = true;
                    tile.Bounds = new Rectangle(pos.X, pos.Y + listY, labelWidth, tileHeight);
                    listY += tileHeight + gap;
                }
            }
            listY += Scaled(4);
            if (settings.PrivacyAssistant)
            {
                btnAssistant.Location = new System.Drawing.Point(pos.X, pos.Y + listY);
                listY += btnAssistant.Height + Scaled(8);
            }
            // The side column starts to the right of the tiles, after an 18-pixel gap, and is at
            // least 230 pixels wide.
            int columnX = labelWidth + tileTextWidth;
            int columnWidth = Math.Max(Scaled(200), usable - columnX - Scaled(4));
            int columnY = 0;
            // The access panel is always placed at the top. The status panel only moves below it
            // when a notice is showing, so when there is no notice it takes that slot.
            pnlAccess.Bounds = new Rectangle(pos.X + columnX, pos.Y + columnY, columnWidth, pnlAccess.Height);
            lblAccess.Width = columnWidth - Scaled(28);
            if (noticeVisible)
            {
                columnY += pnlAccess.Height + Scaled(8);
            }
            int tipHeight = pinTipVisible ? pinTip!.Height + Scaled(8) : 0;
            int statusTop = columnY;
            // The status panel runs from its top down to whichever is lower, the tile list or the
            // panel's bottom. Room is left for the pin tip, and the height is never under 276
            // pixels.
            int statusHeight = Math.Max(Scaled(240), Math.Max(listY, panel.ClientSize.Height - Scaled(4)) - statusTop - tipHeight);
            statusPanel.Bounds = new Rectangle(pos.X + columnX, pos.Y + statusTop, columnWidth, statusHeight);
            if (pinTip is not null)
            {
                pinTip.Location = new System.Drawing.Point(pos.X + columnX, pos.Y + statusTop + statusHeight + Scaled(6));
                pinTip.Width = Math.Min(pinTip.PreferredSize.Width, columnWidth);
            }
        }
        finally
        {
            panel.ResumeLayout();
            startLayoutDepth--;
        }
    }

    // --- Opening things -----------------------------------------------------
    private void OpenRequest()
    {
        // A non-null result is the reason requests can't be made right now.
        string? requestsUnavailable = cloud.RequestsUnavailable();
        if (requestsUnavailable is not null)
        {
            // With no licence yet, offer to activate this PC first.
            if (cloud.Licence is null && !cloud.Retired && cloud.StaffKeys is not null)
            {
                if (System.Windows.Forms.MessageBox.Show(this, requestsUnavailable + "\n\nActivate ZensaVik now?",
                        AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
                {
                    return;
                }
                OpenActivation();
                // The form opens only if activation actually cleared the reason. Declining or
                // failing to activate returns quietly.
                if (cloud.RequestsUnavailable() is not null)
                {
                    return;
                }
            }
            else
            {
                System.Windows.Forms.MessageBox.Show(this, requestsUnavailable, AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
        }
        using (RequestForm form = new RequestForm(settings, cloud, savedRecipients))
        {
            form.ShowDialog(this);
        }
        // After the request dialog closes, the activity list is refreshed from local data.
        ShowActivityLocal();
    }
    // The sector files are checked against, or null where checking files isn't offered
    // for this practice type.
    private string? CheckFilesSector => CheckFiles.Offered(settings.Words.Type) ? CheckFiles.SectorFor(settings.Words.Type) : null;

    private bool CheckFilesOnPlan => cloud.Licence?.CheckFiles ?? false;

    // Whether files can be checked here: this PC must be activated and the plan must
    // include it. Tells the user why not.
    private bool CheckFilesAllowed(System.Windows.Forms.IWin32Window owner)
    {
        if (cloud.Licence is null)
        {
            System.Windows.Forms.MessageBox.Show(owner, "Activate ZensaVik to check files.", AppName);
            return false;
        }
        if (CheckFilesOnPlan)
        {
            return true;
        }
        // Offer the plans page, where an Owner can change the plan.
        if (Ask.Show(owner, "\uE721", "Check files is in the Business and Premium plans",
                "An Owner can change the plan on the portal. Files are checked on this PC and never uploaded.",
                "See plans", "Not now"))
        {
            try
            {
                // The plans page is opened in the browser. If it can't be opened, this is logged
                // and the method still returns false.
                Shell.OpenUrl("https://portal.example/billing");
            }
            catch (Exception ex)
            {
                Diag.Warn("Couldn't open the plans page", ex);
            }
        }
        return false;
    }

    // Lets the user pick files to check, labelled after their folder when they share one.
    private void OpenCheckFiles()
    {
        if (!CheckFilesAllowed(this))
        {
            return;
        }
        string dropFolder = WindowsPlatform.ReceivedFiles.Folder;
        OpenFileDialog dialog = new OpenFileDialog
        {
            Title = "Choose files to check",
            Multiselect = true,
            InitialDirectory = Directory.Exists(dropFolder) ? dropFolder : ""
        };
        using OpenFileDialog owned = dialog;
        if (owned.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        string[] chosen = owned.FileNames;
        // When all the chosen files share one folder, the form's label is that folder's name.
        // Otherwise it is a generic label.
        List<string> folders = chosen.Select(Path.GetDirectoryName).Where(folder => folder is not null)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList()!;
        string label = folders.Count == 1 ? Path.GetFileName(folders[0]) : "Chosen files";
        // The earliest last-write time among the chosen files limits which received records are
        // offered for matching. DefaultIfEmpty(DateTime.Now) guards against an empty selection.
        DateTime since = chosen.Select(File.GetLastWriteTime).DefaultIfEmpty(DateTime.Now).Min();
        using CheckFilesForm form = new CheckFilesForm(chosen.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList(),
            label, null, CheckFilesSector,
            () => cloud.ReceivedRecords?.FilesAround(since) ?? Array.Empty<ReceivedRecord>(),
            cloud.Licence?.Provenance ?? false ? cloud.ProvenanceCheckAsync : null);
        form.ShowDialog(this);
    }

    private async Task OpenReceivedAsync(Guid? select = null)
    {
        // The form gets the records steps to run after collecting and the file-check rules of this
        // window. The pre-release tag is removed from the version it shows.
        using (ReceivedForm form = new ReceivedForm(cloud, WindowsPlatform.ReceivedFiles, "ZensaVik " + AppVersion.Replace(" (pre-release)", ""), select)
        {
            AfterCollect = RunRecordsStepsAsync,
            CheckFilesSector = CheckFilesSector,
            CheckFilesAllowed = CheckFilesAllowed
        })
        {
            form.ShowDialog(this);
        }
        // When the dialog closes, the files waiting are counted again and any records steps run,
        // because collecting may have changed both.
        await CheckReceivedAsync();
        await RunRecordsStepsAsync(this);
    }

    private async Task OpenReceivedOverAsync(System.Windows.Forms.IWin32Window owner)
    {
        // Same as OpenReceivedAsync, except that a given window owns the dialog and no item is
        // preselected.
        using (ReceivedForm form = new ReceivedForm(cloud, WindowsPlatform.ReceivedFiles, "ZensaVik " + AppVersion.Replace(" (pre-release)", ""))
        {
            AfterCollect = RunRecordsStepsAsync,
            CheckFilesSector = CheckFilesSector,
            CheckFilesAllowed = CheckFilesAllowed
        })
        {
            form.ShowDialog(owner);
        }
        await CheckReceivedAsync();
        await RunRecordsStepsAsync(owner);
    }

    private void OpenSentLinks(Guid? select = null, bool openFirst = false)
    {
        using SentLinksForm form = new SentLinksForm(cloud, SentLinks, "ZensaVik " + AppVersion.Replace(" (pre-release)", ""),
            select, id => activityStore.SubjectOf("send", id), settings.Words.Terms.SubjectLabel)
        {
            StaffName = MyName(),
            ReferenceOf = id => activityStore.ReferenceOf("send", id),
            OpenFirst = openFirst
        };
        form.ShowDialog(this);
    }

    private async Task GiveCodeAsync(ActivityItem item)
    {
        // Activity items that are not sends return without doing anything.
        if (!item.IsSend)
        {
            // Only a send has a code to give.
            return;
        }
        using (GiveCodeForm form = new GiveCodeForm(cloud, item.Id, item.Recipient, MyName(), SentLinks, item.At, emailCheck: true, callBack: item.CallBack))
        {
            form.ShowDialog(this);
        }
        // A forced refresh shows any change made in the dialog, such as a revoked link.
        await RefreshActivityAsync(force: true);
    }

    // --- Access -----------------------------------------------------------
    // Whether this PC may zensavik now, and what it should say when it may not.
    private void UpdateAccess()
    {
        // The edition is applied first. When the practice type no longer matches the one the
        // reasons were loaded for, those reasons are reloaded before access is worked out.
        ApplyEdition();
        if (settings.PracticeType != reasonsFor)
        {
            PracticeTypeChanged();
        }
        Access before = access;
        // A retired PC always gets retired access, which only allows collecting until
        // CollectUntil. Every other PC is checked against activation, licence, licence problem,
        // first run and the current time.
        access = cloud.Retired
            ? AppAccess.Retired(cloud.CollectUntil, "activate it from Menu > Activate ZensaVik")
            : AppAccess.Check(settings.IsActivated, cloud.Licence, cloud.LicenceProblem, firstRun, DateTimeOffset.Now);
        lblAccess.Text = access.Notice ?? "";
        pnlAccess.Visible = access.Notice != null;
        pnlAccess.Fill = access.Warn ? Look.WarnTint : Look.AccentTint;
        lblAccess.ForeColor = access.Warn ? Look.WarnInk : Look.AccentInk;
        UpdateStartTiles();
        // Access is logged only when the send permission changes or a notice appears or
        // disappears, so repeated calls don't flood the log.
        if (before.CanSend != access.CanSend || (before.Notice == null) != (access.Notice == null))
        {
            Diag.Info(
                $"Access: {(access.CanSend ? "can send" : "locked")}, activated {(settings.IsActivated ? "yes" : "no")}, " +
                $"licence {cloud.Licence?.State ?? "none"}, first run {firstRun:yyyy-MM-dd}.");
        }
        // When the licence itself changes, check again what Start shows.
        string licenceKey = LicenceChange.Key(cloud.Licence, cloud.Retired);
        // Licence changes are compared by key and only acted on once the start checks have run.
        // The recheck runs in the background without being awaited.
        if (startChecksRun && licenceKey != licenceChecked)
        {
            licenceChecked = licenceKey;
            _ = RecheckForLicenceAsync();
        }
    }

    // Start's content changes when the licence changes.
    private async Task RecheckForLicenceAsync()
    {
        Diag.Info("The licence changed: checking records transfer, usage and files waiting again.");
        // These checks run one after another, in this order.
        await CheckReceivedAsync();
        await CheckRecordsTransfersAsync();
        await CheckUsageAsync();
    }

    // Checks access and, if not allowed, tells the user and offers to activate right now.
    // Used before anything leaves this PC.
    private bool CheckAccess()
    {
        // Access is worked out fresh before the decision, so a licence that has just lapsed or
        // been renewed is counted.
        UpdateAccess();
        if (access.CanSend)
        {
            return true;
        }
        if (settings.IsActivated)
        {
            // Activated but the licence has lapsed: there is nothing to activate.
            System.Windows.Forms.MessageBox.Show(this, access.Notice!, AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        if (System.Windows.Forms.MessageBox.Show(this, access.Notice + "\n\nActivate ZensaVik now?",
            AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return false;
        }
        // OpenActivation calls UpdateAccess itself, so the value returned reflects the result of
        // activation.
        OpenActivation();
        return access.CanSend;
    }

    private void OpenActivation()
    {
        using (ActivationForm form = new ActivationForm(settings, cloud))
        {
            form.ShowDialog(this);
        }
        // Activation can change the practice, so its words are applied before access is checked
        // again.
        ApplyPracticeWords();
        UpdateAccess();
    }

    // Asks who the user is, once.
    private void AskWho()
    {
        using (WhoForm form = new WhoForm(settings, ack))
        {
            form.ShowDialog(this);
        }
        // The flag is set whether the user answered or skipped, so the question is only asked
        // once. A failed save is logged, not raised.
        settings.WhoAsked = true;
        try { settings.Save(); } catch (Exception ex) { Diag.Warn("Couldn't save this user's settings", ex); }
        Diag.Info("Tell us who you are: " +
            (settings.StaffName.Length > 0 && LinkEmailText.IsAddress(settings.StaffEmail) ? "answered." : "skipped."));
    }

    private string MyName()
    {
        // The name from setup is used first, and the Windows account's display name is the
        // fallback. The result may be null.
        return SetupWizard.StaffName(settings, ack) ?? WindowsAccountName();
    }

    private static string? WindowsAccountName()
    {
        try
        {
            string? name = WindowsPlatform.StaffKeys.DisplayName();
            // An empty or missing display name, or any error while reading it, gives null instead
            // of an empty string.
            return name != null && name.Length > 0 ? name.Trim() : null;
        }
        catch
        {
            // No account name is available.
            return null;
        }
    }

    private async Task RefreshLicenceAsync()
    {
        // Only an activated PC refreshes its licence.
        if (!settings.IsActivated)
        {
            return;
        }
        try
        {
            bool was = cloud.Licence is not null;
            Licence? licence = await cloud.RefreshAsync(CancellationToken.None);
            // A message is logged only when a licence held before the refresh is gone after it.
            // The message differs for a retired PC and a lapsed activation.
            if (licence is null && was)
            {
                Log(cloud.Retired
                    ? "This PC was removed from the practice. It can only collect documents already waiting: Menu > Received."
                    : "ZensaVik's activation on this PC has ended: " + cloud.LicenceProblem + ".");
            }
        }
        catch (CloudException ex)
        {
            Log("Couldn't check this PC's ZensaVik licence: " + ex.Message);
        }
        if (cloud.LastPracticeSync.Changed)
        {
            ApplyPracticeWords();
        }
        // The recipient page's sign-in providers and photo ID option are reset after every refresh
        // attempt, because the practice sync can change them.
        recipientPanel.SetProviders(settings.SignInProviders);
        recipientPanel.SetPhotoIdOffered(cloud.PhotoIdOffered);
        MoveOffServerEmail();
    }

    // Offers a mailbox sign-in to a user who has not been offered one, once ZensaVik is set up.
    private void OfferEmailSignIn()
    {
        if (settings.MailAccountOffered || settings.HasMailAccount || !settings.IsSetUp)
        {
            return;
        }
        using (EmailAccountForm form = new EmailAccountForm(settings, firstRun: true))
        {
            form.ShowDialog(this);
        }
        // The offer is marked as made even if the user closes the form without signing in, so it
        // is never repeated. The send-by choices are then rebuilt to include a new mailbox.
        settings.MailAccountOffered = true;
        try { settings.Save(); } catch (Exception ex) { Diag.Warn("Couldn't save this user's settings", ex); }
        FillSendBy();
        if (settings.HasMailAccount)
        {
            Log("Signed in to " + settings.MailAccountAddress + " - ZensaVik can send the link emails for you.");
        }
    }

    // --- Pages ------------------------------------------------------------
    private void GoTo(int i)
    {
        // The index is clamped to a valid page. Exactly one page is made visible.
        page = Math.Max(0, Math.Min(pages.Length - 1, i));
        for (int p = 0; p < pages.Length; p++)
        {
            pages[p].Visible = p == page;
        }
        // The activity list hides on the start page.
        activityPanel.Visible = page != StartPage;
        // Page 9 is the start page and page 8 is the email templates. While the templates are
        // open, the stepper shows the step the user came from, replyReturn. On the start page the
        // stepper shows no step.
        int stepPage = page == ReplyPage ? replyReturn : page;
        stepBar.Current = stepPage == 9 ? -1 : StepOf(stepPage);
        ShowMode();
        if (page == StartPage)
        {
            sendTile.Select();
        }
        ShowError(null);

        if (page == SubjectPage)
        {
            txtSubjectName.Select();
        }
        if (page == RecipientPage)
        {
            // Contacts can only be picked with a licence, and only when contacts are not switched
            // off. ContactsOn being null still allows them.
            recipientPanel.PickContact = cloud.Licence is not null && cloud.ContactsOn is not false ? PickContact : null;
            recipientPanel.LoadSuggestions(SavedRecipientsNow());
            recipientPanel.LoadContacts(cloud.Contacts);
            recipientPanel.SubjectName = txtSubjectName.Text;
            recipientPanel.FocusFirst();
            recipientPanel.SuggestDob(txtDob.Text);
            // These two refreshes are started without being awaited, so the page shows at once and
            // fills in later.
            RefreshUsedUpAsync();
            RefreshContactsAsync();
        }
        if (page == ReasonPage)
        {
            PickSuggestedReason();
        }
        if (page == FilesPage)
        {
            // Files are tied to the current subject, and layout runs after the hints because they
            // change what is shown.
            fileRows.SetSubject(SubjectKey);
            UpdateFilesFor();
            UpdateTickHint();
            LayoutFiles();
        }
        if (page == OptionsPage)
        {
            FillSendBy();
            UpdateSummary();
        }
        if (page == SendPage)
        {
            sendPanel?.Start();
        }
        if (page == CleanPage)
        {
            LayoutClean();
            originalsPanel?.FocusDefault();
        }
        ShowWaitingPrints();
        // UpdateNav always runs last, because the buttons depend on the page that has just been
        // chosen.
        UpdateNav();
    }

    // The top bar is a button, not a label: it names where you are and takes you
    // home from anywhere. Hidden on the start page, where there is nothing to leave.
    private void ShowMode()
    {
        modeBar.Visible = page != StartPage;
        if (page == ReplyPage)
        {
            modeBar.Text = "Email templates";
            modeBar.Glyph = "\uE8CA";
            // The templates page counts two steps: step 2 while a template is being edited, step 1
            // otherwise.
            modeBar.Step = "Step " + (replyPanel.Editing ? 2 : 1) + " of 2";
            return;
        }
        modeBar.Text = SendingTo.Path("Send files", "to", sendingTo);
        modeBar.Glyph = "\uE724";
        int step = StepOf(page);
        // A slot past the last flow title reads as Done. For example, with the stepper mapping
        // page 7 to slot 5, it would show Done if there were five titles.
        modeBar.Step = step >= SendFlow.Titles.Length
            ? "Done"
            : "Step " + (step + 1) + " of " + SendFlow.Titles.Length;
    }

    // Which slot a page fills in the stepper.
    private static int StepOf(int page)
    {
        // Pages 0–3 keep their own number. Page 10 maps to slot 6 and page 4 to slot 4. Any page
        // above 7 maps to slot 7, but 10 is matched first. Pages 5, 6 and 7 map to slot 5.
        return page <= FilesPage ? page : page switch
        {
            10 => 6,
            4 => 4,
            > 7 => 7,
            _ => 5
        };
    }

    private void UpdateNav()
    {
        btnBack.Visible = page < RunPage || page == ReplyPage;
        btnNext.Visible = page < RunPage || page == SendPage || page == DonePage;
        if (page == StartPage)
        {
            btnBack.Visible = btnNext.Visible = false;
        }
        // Home is disabled while anything is running, so the user can't leave partway through a
        // send.
        btnHome.Visible = page != StartPage && (page < RunPage || page == DonePage || page == ReplyPage);
        btnHome.Enabled = !running;
        btnNext.Text = page == OptionsPage ? "Encrypt and upload"
            : page == SendPage ? sendPanel?.NextText ?? "Next" : "Next";
        int right = 13;
        // The Next button is at least 126 pixels wide, or its text width plus 32. It is
        // right-aligned 13 pixels in from the footer's edge, and Back sits 9 pixels to its left.
        btnNext.Width = Math.Max(126, TextRenderer.MeasureText(btnNext.Text, btnNext.Font).Width + 32);
        btnNext.Left = footer.ClientSize.Width - right - btnNext.Width;
        btnBack.Left = btnNext.Left - 9 - btnBack.Width;
        bool sending = page == SendPage && sendPanel is not null && sendPanel.Busy;
        // On the reason page, Next stays off while any check question is answered no.
        bool stillNeeded = page == ReasonPage && checkAnswers.Any(a => a.Value == false);
        // The files page waits until every file is checked.
        bool stillChecking = page == FilesPage && !fileRows.AllChecked;
        // Next is only enabled when nothing is running or sending and the page has nothing
        // outstanding. When disabled it is drawn grey.
        btnNext.Enabled = !running && !sending && !stillNeeded && !stillChecking;
        btnNext.BackColor = btnNext.Enabled ? Accent : Color.FromArgb(200, 208, 218);
        btnMenu.Enabled = !running && !sending;
        AcceptButton = btnNext.Visible ? btnNext : null;
        // On the clean-up page both buttons live on the page, and Enter and Escape keep
        // the originals, the safe default.
        Button? keep = page == CleanPage && originalsPanel is not null && !originalsPanel.Answered
            ? originalsPanel.KeepButton : null;
        if (keep is not null)
        {
            AcceptButton = keep;
        }
        // CancelButton is cleared on every other page, so Escape only acts on the unanswered
        // clean-up page.
        CancelButton = keep;
        PlaceNotice();
    }

    private void ShowError(string? message)
    {
        lblError.Text = message == null ? "" : "⚠  " + message;
    }

    // --- Navigation ---------------------------------------------------------
    private async Task Next()
    {
        ShowError(null);
        // The first page checks access and links before anything else.
        if (page == SubjectPage)
        {
            // The first page also checks access and links, before it is validated.
            if (!CheckAccess() || !CheckLinks())
            {
                return;
            }
        }
        if (page < RunPage && !ValidatePage(page))
        {
            return;
        }
        // Pages 0–3 only validate and move forward one page.
        if (page < OptionsPage)
        {
            GoTo(page + 1);
            return;
        }
        // The last step checks access again, then sends.
        if (page == OptionsPage)
        {
            // Access is checked again at the last step, because it may have changed while the user
            // filled in the flow. The sending page is shown before the upload is awaited.
            if (!CheckAccess() || !CheckLinks())
            {
                return;
            }
            GoTo(RunPage);
            await SendLinkAsync();
            return;
        }
        // The sending page advances its panel until it is done, then finishes the link.
        if (page == SendPage)
        {
            if (sendPanel is not null && sendPanel.InProgress)
            {
                await sendPanel.AdvanceAsync();
                // The page stays while the panel is still in progress, and always stays for the
                // account panel or for an SMS panel that asks to stay. Otherwise the link is
                // finished if one was made.
                if (sendPanel.InProgress || sendView is AccountSendPanel ||
                    sendView is SmsSendPanel { Stay: true })
                {
                    // The panel still has more to show, so the page stays.
                    UpdateNav();
                    return;
                }
            }
            if (lastLink is not null)
            {
                FinishLink();
            }
            return;
        }
        if (page == DonePage)
        {
            // After the done page comes the clean-up page.
            GoTo(CleanPage);
        }
    }

    private string BuildDisclosureRecord()
    {
        if (lastLink is null)
        {
            // Without a link there is nothing to record, and an empty string is returned.
            return "";
        }
        // With email, the confirmed recipient is recorded. Otherwise the trimmed recipient of the
        // last email is used, and a blank one counts as none.
        string? to = HasEmail ? confirmedRecipient :
            lastEmail is { Recipient: var addressee } && addressee.Trim().Length > 0 ? addressee.Trim() : null;
        // The sender is taken from the link's mailbox first, then from the last send, then from
        // the last email.
        string? sentBy = lastLink.Mailbox is not null ? DisclosureRecord.ToMailbox(lastLink.Mailbox)
            : lastSend is not null ? DisclosureRecord.SentBy(lastSend) : DisclosureRecord.SentBy(lastEmail);
        if (lastSms is not null)
        {
            // An SMS is added to the sender. The sender found so far is kept only when a send or
            // an email was also made.
            sentBy = DisclosureRecord.WithSms(lastSend is not null || lastEmail is not null ? sentBy : null, lastSms.Last3, lastSms.Sent);
        }
        return DisclosureRecord.Build(
            lastFiles, lastLink, DateTime.Now, to, sentBy,
            settings, MyName(), Authority, "ZensaVik " + AppVersion.Replace(" (pre-release)", ""),
            Reference, lastSubject, lastChecks, lastRecipientName, lastPreviews,
            lastRecipientCompany, lastOriginals, lastKind?.Label, lastTransfer);
    }
}
