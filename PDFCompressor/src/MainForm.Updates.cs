/*
 * Holds the print-folder intake, the settings entry point, a one-time taskbar tip and the whole
 * self-update flow for the main window. Printed files go straight into the file list, or are held
 * in waitingPrints while a send is busy and added when the next send starts; stale cleanup spares
 * both lists. SetUpUpdater must run first. It creates `updates` and the footer notice box, and
 * wires the timers and the visibility and close events. Every update path funnels into
 * HandleUpdateResult, InstallClickedAsync or InstallWhenSafe, which end in RestartIntoUpdate. The
 * flags updateWorking, closingForUpdate and exiting keep these paths from running twice.
 */
using System.Net.Http;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using ZensaVik.Contracts;
using ZensaVik.Core;
using ZensaVik.Core.Updates;
using ZensaVik.Platform.Windows;

namespace PDFCompressor;

internal sealed partial class MainForm : Form
{
    internal static readonly string AppVersion = "v" + typeof(MainForm).Assembly.GetName().Version!.ToString(3) + " (pre-release)";

    private static readonly Color Accent = Look.Accent;
    private static readonly string[] StepNames = SendFlow.Steps;
    /// <summary>The first automatic update check runs this long after launch.</summary>
    private static readonly TimeSpan FirstUpdateCheck = TimeSpan.FromSeconds(30);

    /// <summary>Scale a layout pixel for the app's own buttons, headings and work strip.</summary>
    internal static int ScaledPx(int n) => (int)(n * 1.15f);

    /// <summary>Add one way (a recipient, an email app's program, or Cloud) to the Send by picker, keeping
    /// its stored key as the hidden Send by field's value.</summary>
    private void AddSendBy(string key)
    {
        // The key and its label are added together, so index i of sendByKeys always matches item i
        // of the picker.
        sendByKeys.Add(key);
        cboSendBy.Items.Add(SendWays.Label(key, settings.MailAccountAddress));
    }

    /// <summary>Deletes printed copies in the print folder that were never sent and are over a day old,
    /// sparing those still waiting for a send.</summary>
    private void DeleteStalePrints()
    {
        // Already-sent copies are removed first. The stale pass then only sees copies that were
        // never sent.
        DeleteSentPrints();
        // The predicate marks files to spare: any path in printedFiles or waitingPrints, compared
        // without case because Windows paths ignore it.
        int deleted = PrintFolderWatch.DeleteStale(WindowsInstall.Folders.PrintedFolder, new DiskPrintFiles(), DateTime.UtcNow,
            f => printedFiles.Contains(f, StringComparer.OrdinalIgnoreCase)
                 || waitingPrints.Contains(f, StringComparer.OrdinalIgnoreCase));
        if (deleted > 0)
        {
            // Picks the plural by count: 1 gives "copy", 3 gives "copies".
            Diag.Info($"Deleted {deleted} printed cop{(deleted == 1 ? "y" : "ies")} over a day old (never sent).");
        }
    }

    /// <summary>A file saved into the print folder: the window comes forward from the tray and the file is
    /// added at once, or held for the next send while one is working.</summary>
    private void OnPrinted(string path)
    {
        Log("From the print folder: " + Path.GetFileName(path));
        ShowFromTray();
        // A print arriving mid-send is never pushed into the running send. It waits in
        // waitingPrints until AddWaitingPrints runs.
        if (SendBusy)
        {
            waitingPrints.Add(path);
            ShowWaitingPrints();
            return;
        }
        AddPrinted(path);
    }

    private void AddPrinted(string path)
    {
        // Recording the path in printedFiles is what keeps DeleteStalePrints from deleting a file
        // that is in the list.
        printedFiles.Add(path);
        AddFiles([path]);
        FilesArrived();
    }

    private void ShowWaitingPrints()
    {
        var n = waitingPrints.Count;
        if (n > 0)
        {
            // The error line is reused as a status message. For one file it reads "1 printed
            // document is waiting: it'll be added…".
            ShowError($"{n} printed document{(n == 1 ? " is" : "s are")} waiting: " +
                      $"{(n == 1 ? "it" : "they")}'ll be added when you start the next send.");
        }
    }

    private void AddWaitingPrints()
    {
        // Only the files that are still there.
        var stillThere = waitingPrints.Where(File.Exists).ToList();
        // The list is emptied before re-adding, and AddPrinted never adds to it. Files deleted
        // while waiting are dropped without a message.
        waitingPrints.Clear();
        foreach (var path in stillThere)
        {
            AddPrinted(path);
        }
        // Called after the clear, so the count is 0 and nothing is shown here.
        ShowWaitingPrints();
    }

    /// <summary>Settings: a dialog; OK applies what changed (the print folder, the type of business, or
    /// handing over to the installer).</summary>
    private void OpenAppSettings()
    {
        // The dialog is told whether a licensed edition exists; `using` disposes it after this
        // method.
        using var dialog = new AppSettingsForm(settings, PrintFolderPath, LicensedEdition() != null, savedRecipients);
        DialogResult answer = dialog.ShowDialog(this);
        // These refreshes run whatever the answer, so edits the dialog saved before a Cancel still
        // show.
        FillSendBy();   // a changed address shows at once in the Send by picker
        UpdateSummary();
        if (dialog.CheckUpdatesRequested)
        {
            // Posted rather than called, so the check starts after the dialog has closed and this
            // method has returned. It is requested even on Cancel.
            BeginInvoke(CheckForUpdatesFromMenu);
        }
        if (answer != DialogResult.OK)
        {
            return;
        }
        // The watch moves with the folder.
        if (dialog.PrintFolderChanged)
        {
            // StartPrintFolder restarts watching at the new PrintFolderPath.
            StartPrintFolder();
        }
        if (dialog.TypeChanged)
        {
            PracticeTypeChanged();
            Log("Type of business: " + settings.Words.Name + ".");
        }
        // The hint is rebuilt after every OK, so it always names the current folder.
        startTips.SetToolTip(sendTile, "Or print to Microsoft Print to PDF and save in " + PrintFolderPath);
        if (dialog.InstallRequested)
        {
            // Hand over to the installer: exiting is set first.
            exiting = closingForInstaller = true;
            // Setting exiting first makes the VisibleChanged handler skip its install attempt
            // while the window hides during exit.
            Application.Exit();
        }
    }

    // --- The one-time reminder to pin ZensaVik to the taskbar ---
    /// <summary>A small tip on the last page with the message and a Got it link; clicking Got it hides it
    /// for good (AppSettings.PinTipShown).</summary>
    private void ShowPinTip()
    {
        // Installed copies only.
        if (settings.PinTipShown || !AppStart.RunningInstalled)
        {
            return;
        }
        // Page 9 is the last page, the same one IdleScreen treats as safe to leave.
        Panel parent = pages[StartPage];
        // The tip runs at the app's own scale.
        const float u = 1.15f;
        // The padding multiplies by u and truncates, so 8 becomes 9 and 4 becomes 4.
        FlowLayoutPanel row = new()
        {
            AutoSize = true,
            WrapContents = false,
            BackColor = Look.AccentTint,
            Padding = new Padding((int)(8 * u), (int)(4 * u), (int)(4 * u), (int)(4 * u))
        };
        Label cont = new()
        {
            Text = "Tip: right-click ZensaVik on the taskbar and choose Pin to taskbar.",
            AutoSize = true,
            ForeColor = Look.AccentInk,
            Font = new Font("Segoe UI", 9 * u),
            Margin = new Padding(0, (int)(3 * u), (int)(8 * u), 0)
        };
        LinkLabel click = new()
        {
            Text = "Got it",
            AutoSize = true,
            LinkColor = Look.Accent,                
            Font = new Font("Segoe UI", 9 * u),
            Margin = new Padding(0, (int)(3 * u), 0, 0)
        };
        // Hides the tip, records it for later launches and re-lays the page. If saving fails, the
        // tip stays gone this run but returns next launch.
        click.LinkClicked += (_, _) =>
        {
            row.Visible = false;
            settings.PinTipShown = true;
            SaveSettingsQuietly();
            LayoutStart();
        };
        row.Controls.AddRange(new Control[] { cont, click });
        parent.Controls.Add(row);
        // The layout pass fills PreferredSize from the label and link before AutoSize is turned
        // off. The frozen Size is then the fitted one.
        row.PerformLayout();
        row.AutoSize = false;                          // freezes the chosen size
        row.Size = row.PreferredSize;
        pinTip = row;
        LayoutStart();
    }

    /// <summary>Best-effort save. The in-memory state still works this run; only the next launch reads
    /// stale data.</summary>
    private void SaveSettingsQuietly()
    {
        try
        {
            // Any failure, such as a locked or unwritable file, is only logged; the caller carries
            // on.
            settings.Save();
        }
        catch (Exception ex)
        {
            Diag.Warn("Couldn't save this user's settings", ex);
        }
    }

    /// <summary>Builds the updater and wires it to the cloud and to the app's life. Off when it can't be
    /// built.</summary>
    private void SetUpUpdater()
    {
        try
        {
            // On failure `updates` stays null and no notice box is made. Every update method
            // checks for null, so the rest of the app runs with updates off.
            updates = WindowsUpdates.Service(UpdaterStart.Current);
        }
        catch (Exception ex)
        {
            Diag.Error("The updater couldn't start", ex);
            return;
        }

        // The notice box lives in the footer, placed again whenever the footer or its font changes.
        noticeBox = new NoticeBox(1.15f) { BackColor = footer.BackColor };
        footer.Controls.Add(noticeBox);
        noticeBox.BringToFront();
        footer.Resize += (_, _) => PlaceNotice();
        noticeBox.FontChanged += (_, _) => PlaceNotice();
        // Posted so the placement runs after the current DPI-change handling has finished. Mono's
        // WinForms has no DpiChanged, and there the notice keeps its place without it.
        try { WatchDpi(); } catch (TypeLoadException) { }
        void WatchDpi() => DpiChanged += (_, _) => BeginInvoke(PlaceNotice);
        Shown += (_, _) => PlaceNotice();

        // The hosted minimum version can change while the app runs.
        cloud.Changed += () =>
        {
            // The cloud event may fire on another thread or after the form is gone. Once disposed
            // it is ignored, and otherwise the work is marshalled to the UI thread.
            if (IsDisposed)
            {
                return;
            }
            if (InvokeRequired)
            {
                BeginInvoke(MinimumChanged);
            }
            else
            {
                MinimumChanged();
            }
        };
        // Each licenceTimer tick runs a periodic check. Failures are caught and logged inside
        // CheckForUpdatesAsync, so the async lambda does not throw.
        licenceTimer.Tick += async (_, _) => await CheckForUpdatesAsync(UpdateTrigger.Daily);
        // receivedTimer keeps retrying a waiting install until the screen and policy allow it.
        receivedTimer.Tick += (_, _) => InstallWhenSafe();

        // Shown: the changelog after an update. Hidden: install a waiting update once it's safe.
        VisibleChanged += (_, _) =>
        {
            if (Visible)
            {
                ShowUpdatedNotice();
            }
            else if (!exiting && IsHandleCreated && !IsDisposed)
            {
                // Posted, not inline: VisibleChanged fires while the form is still hiding.
                BeginInvoke(() => { if (!exiting) InstallWhenSafe(); });
            }
        };
        // Closing: install a downloaded update, unless Windows is shutting down.
        FormClosed += (_, e) => InstallOnExit(e.CloseReason);

        // A single log line records the install kind, the policy mode, any IT management and a
        // test manifest's address.
        Diag.Info($"Updates: {(updates.Installed ? "installed copy" : "not installed (no automatic updates)")}, policy {updates.Policy.Mode}"
                  + $"{(updates.Policy.Managed ? " (IT)" : "")}{(updates.Source.IsTest ? ", TEST manifest " + updates.Source.ManifestUrl : "")}.");
        // Not awaited, so setup returns at once. The delay and check run on the UI thread's
        // context.
        _ = FirstCheckAsync();
    }

    private async Task FirstCheckAsync()
    {
        // After the wait the form may already be closed, so the check below guards against that.
        await Task.Delay(FirstUpdateCheck);
        if (IsDisposed)
        {
            return;
        }
        // A required update shows its notice before the check runs.
        ShowRequiredIfNeeded();
        await CheckForUpdatesAsync(UpdateTrigger.Startup);
    }

    /// <summary>The hosted minimum version changed while the app is running.</summary>
    private void MinimumChanged()
    {
        // Nothing happens unless an updater exists and SetMinimum reports true for the new
        // minimum.
        if (updates == null || !updates.SetMinimum(cloud.MinAppVersion))
        {
            return;
        }
        if (ShowRequiredIfNeeded())
        {
            // A newly required update triggers a check at once instead of waiting for the next
            // timer tick.
            _ = CheckForUpdatesAsync(UpdateTrigger.Daily);
        }
    }

    /// <summary>Is the app on a screen that's safe to leave: the last page, or the originals page once
    /// it's answered.</summary>
    private bool IdleScreen => page == StartPage
        || (page == DonePage && (originalsPanel == null || originalsPanel.Answered));

    private async Task CheckForUpdatesAsync(UpdateTrigger trigger)
    {
        // Skipped while an Install click is downloading, so a timer check never runs alongside
        // that work.
        if (updates == null || updateWorking)
        {
            return;
        }
        UpdateCheckResult r;
        try
        {
            // The check runs on a pool thread; the await returns to the UI thread, where the
            // notices are handled.
            r = await Task.Run(() => updates!.CheckAsync(trigger, CancellationToken.None));
        }
        catch (Exception ex)
        {
            Diag.Warn("Update check failed", ex);
            return;
        }
        // The form may have closed during the await, and a disposed form can't show notices.
        if (IsDisposed)
        {
            return;
        }
        // Only a Help-menu check counts as fromMenu. Automatic checks show nothing for UpToDate,
        // Failed or a plain failed download.
        HandleUpdateResult(r, fromMenu: trigger == UpdateTrigger.Menu);
    }

    /// <summary>Updates on this machine are IT's to manage.</summary>
    private bool ManagedByIT => (ItInstalled && !WindowsMachineUpdate.UpdatesItself)
        || (updates != null && updates.Policy.Managed && updates.Policy.Mode != AutoUpdateMode.On);

    /// <summary>
    /// True when the running copy was installed for the whole machine.
    /// </summary>
    private static bool ItInstalled => WindowsInstall.RunningMachineInstalled;

    private void HandleUpdateResult(UpdateCheckResult r, bool fromMenu)
    {
        // Ready means already downloaded, Available means newer but not downloaded, and
        // DownloadFailed means found but not ready.
        switch (r.Outcome)
        {
        case CheckOutcome.Ready:
            // Already downloaded: install it if it's safe now, otherwise offer it.
            if (!InstallWhenSafe())
            {
                // The urgent wording applies only when the plan marks the install WhenSafe.
                // Otherwise the notice names the version, for example "2.1.0".
                Notice box = r.Plan?.When == InstallWhen.WhenSafe
                    ? ZensaVik.Core.Updates.UpdateNotices.RequiredReady
                    : ZensaVik.Core.Updates.UpdateNotices.Ready(r.Manifest!.Version.ToString());
                // userAsked is true so that a busy refusal is always explained to the user.
                ShowNotice(box, () => RestartIntoUpdate(userAsked: true));
            }
            break;
        case CheckOutcome.Available:
            // A null Plan counts as not required.
            OfferInstall(r.Manifest!, r.Plan?.Required == true);
            break;
        case CheckOutcome.DownloadFailed:
            Diag.Info("Update not ready: " + r.Problem);
            if (updates!.Required)
            {
                // force re-shows the required notice even if it was shown earlier this run.
                ShowRequiredIfNeeded(force: true);
            }
            else if (fromMenu)
            {
                ShowNotice(ZensaVik.Core.Updates.UpdateNotices.DownloadFailed(r.Manifest?.Version.ToString(), true), null);
            }
            break;
        case CheckOutcome.UpToDate:
            if (fromMenu)
            {
                ShowNotice(ZensaVik.Core.Updates.UpdateNotices.UpToDate(updates!.Current!.ToString(), ManagedByIT), null);
            }
            break;
        case CheckOutcome.Failed:
            if (fromMenu)
            {
                ShowNotice(ZensaVik.Core.Updates.UpdateNotices.CheckFailed, null);
            }
            break;
        }
    }

    /// <summary>Help menu. There's no separate update page: the result shows in the footer notice box.</summary>
    internal async void CheckForUpdatesFromMenu()
    {
        // When `updates` is null the notice box was never created, so a message box is the only
        // way to answer.
        if (updates == null)
        {
            MessageBox.Show(this, ZensaVik.Core.Updates.UpdateNotices.NotAvailable.Text, "Check for updates");
            return;
        }
        if (updateWorking)
        {
            // An Install click is already downloading, so a second check isn't started.
            ShowNotice(ZensaVik.Core.Updates.UpdateNotices.AlreadyDownloading, null);
            return;
        }
        // Shown before the await, so the user sees it while the check runs.
        ShowNotice(ZensaVik.Core.Updates.UpdateNotices.Checking, null);
        UseWaitCursor = true;
        try
        {
            await CheckForUpdatesAsync(UpdateTrigger.Menu);
        }
        finally
        {
            UseWaitCursor = false;
            // If the check left the "Checking..." notice up, it's cleared.
            if (noticeBox is { Visible: true, AccessibleName: var n }
                && n == ZensaVik.Core.Updates.UpdateNotices.Checking.Text)
            {
                HideNotice();
            }
        }
    }

    /// <summary>A required update: warn and offer the way to get it, once unless forced.</summary>
    private bool ShowRequiredIfNeeded(bool force = false)
    {
        // Returns true whenever an update is required, even when nothing is shown. Callers use the
        // result to know it is required.
        if (updates == null || !updates.Required)
        {
            return false;
        }
        if (updateRequiredShown && !force)
        {
            return true;
        }
        // The flag is set before showing, so later calls without force return early.
        updateRequiredShown = true;
        Diag.Info($"Update required: running {updates.Current}, minimum {updates.Minimum}.");
        if (ItInstalled)
        {
            // A null Minimum gives an empty version string.
            ShowNotice(ZensaVik.Core.Updates.UpdateNotices.AvailableFromIT(updates.Minimum?.ToString() ?? "", true, WindowsMachineUpdate.UpdatesItself), null);
        }
        else if (updates.Pending != null)
        {
            // A downloaded copy is already waiting, so the button restarts into it.
            ShowNotice(ZensaVik.Core.Updates.UpdateNotices.RequiredReady, () => RestartIntoUpdate(userAsked: true));
        }
        else if (updates.Installed && updates.Policy.Mode == AutoUpdateMode.On)
        {
            // Downloads and restarts on its own: nothing for the user to install.
            ShowNotice(ZensaVik.Core.Updates.UpdateNotices.RequiredDownloading, null);
        }
        else
        {
            // Not installed, or IT set Manual: the user installs the new version themselves.
            ShowNotice(ZensaVik.Core.Updates.UpdateNotices.RequiredInstall, () => _ = InstallClickedAsync(null));
        }
        return true;
    }

    /// <summary>An update is available: offer Install (or the download page).</summary>
    private void OfferInstall(UpdateManifest m, bool required)
    {
        // Installed by IT: the update comes the same way.
        if (ItInstalled)
        {
            // Machine-wide installs are never downloaded or installed here; the notice only points
            // to IT.
            ShowNotice(ZensaVik.Core.Updates.UpdateNotices.AvailableFromIT(m.Version.ToString(), required, WindowsMachineUpdate.UpdatesItself), null);
            return;
        }

        Notice offer = ZensaVik.Core.Updates.UpdateNotices.Available(
            m.Version.ToString(), updates!.Installed, required, ManagedByIT);
        // A "Download" action sends the user to the download page instead of installing in place.
        if (offer.Action == UpdateNotices.DownloadAction)
        {
            ShowNotice(offer, () =>
            {
                try
                {
                    Shell.OpenUrl("https://www.product-downloads.example/download/");
                }
                catch (Exception ex)
                {
                    Diag.Warn("Opening the download page failed", ex);
                }
            });
        }
        else
        {
            // A required update passes null, so a fresh check picks the newest manifest. An
            // optional one downloads exactly the version offered.
            ShowNotice(offer, () => _ = InstallClickedAsync(required ? null : m));
        }
    }

    /// <summary>Shows a notice in the footer box; onClick is what its button does.</summary>
    private void ShowNotice(Notice n, Action? onClick = null)
    {
        // Before SetUpUpdater succeeds there is no box, so notices are silently dropped.
        if (noticeBox == null)
        {
            return;
        }
        noticeBox.Show(n, onClick);
        // Re-placed on every show because a new notice changes the box's preferred size.
        PlaceNotice();
    }

    private void HideNotice()
    {
        if (noticeBox != null)
        {
            noticeBox.Visible = false;
        }
    }

    /// <summary>Pins the notice box between Home and the next button (or the footer edge when there's
    /// none), vertically centred, allowed only what fits.</summary>
    private void PlaceNotice()
    {
        if (noticeBox == null)
        {
            return;
        }
        int gap = 13;
        // Worked example: if Home's right edge is 120 and Back's left edge is 600, then left is
        // 133 and right is 587, leaving 454. A box preferring 500 is cut to 454, and a negative
        // room gives width 0.
        int left = (btnHome.Visible ? btnHome.Right : btnMenu.Right) + gap;  // after Home (or Menu)
        int right = btnBack.Visible ? btnBack.Left - gap : btnNext.Visible ? btnNext.Left - gap
                  : footer.ClientSize.Width - gap;
        int width = Math.Max(0, Math.Min(noticeBox.PreferredWidth, right - left));
        // The box is kept 2 pixels shorter than the footer at most. With a 40-pixel footer and a
        // height of 30, the top is at (40−30)/2 = 5.
        int height = Math.Min(noticeBox.PreferredHeight, footer.ClientSize.Height - 2);
        noticeBox.SetBounds(left, (footer.ClientSize.Height - height) / 2, width, height);
    }

    /// <summary>Once: after a restart from an update, shows "Updated" with the changelog behind a click.</summary>
    private void ShowUpdatedNotice()
    {
        // Runs only on the first time the window is shown, because the flag is set before anything
        // else.
        if (updatedNoticeDone || updates == null)
        {
            return;
        }
        updatedNoticeDone = true;
        // TakeUpdatedNotice returns null when this launch didn't follow an update.
        InstalledUpdate? done = updates.TakeUpdatedNotice();
        if (done == null)
        {
            return;
        }
        Log($"Updated to {done.Version}.");
        // Missing notes become an empty list. The notice is told whether there are any, and the
        // click lists them as bullets.
        IReadOnlyList<string> notes = done.Notes ?? new List<string>();
        ShowNotice(ZensaVik.Core.Updates.UpdateNotices.Updated(done.Version.ToString(), notes.Count > 0),
            () => MessageBox.Show(this, string.Join("\n", notes.Select((n) => "• " + n)), "What's new in ZensaVik " + done.Version,
                MessageBoxButtons.OK, MessageBoxIcon.Information));
    }

    /// <summary>Install clicked: check first when no manifest is given, download, then restart into the
    /// new version.</summary>
    private async Task InstallClickedAsync(UpdateManifest? m)
    {
        if (updateWorking)
        {
            return;
        }
        // Refuses while the app is busy, before any download starts.
        if (BusyForClose)
        {
            ShowError("Finish what you're doing first, then choose Install.");
            return;
        }
        // Set for the whole click. It makes other Install clicks and CheckForUpdatesAsync return
        // early.
        updateWorking = true;
        try
        {
            if (m == null)
            {
                // With no manifest given, a fresh user-requested check decides what to install.
                UpdateCheckResult fresh = await Task.Run(() => updates!.CheckAsync(UpdateTrigger.Menu, CancellationToken.None));
                if (fresh.Outcome == CheckOutcome.Ready)
                {
                    // Cleared before the restart; the finally clears it again on every path.
                    updateWorking = false;
                    RestartIntoUpdate(userAsked: true);
                    return;
                }
                // No manifest, UpToDate or Failed all mean there is nothing to download. Failed
                // gets its own wording.
                if (fresh.Manifest == null || fresh.Outcome is CheckOutcome.UpToDate or CheckOutcome.Failed)
                {
                    ShowNotice(fresh.Outcome == CheckOutcome.Failed ? ZensaVik.Core.Updates.UpdateNotices.CheckFailed : ZensaVik.Core.Updates.UpdateNotices.NothingNewer, null);
                    return;
                }
                m = fresh.Manifest;
            }
            ShowNotice(ZensaVik.Core.Updates.UpdateNotices.Downloading(m.Version.ToString()), null);
            UpdateCheckResult r = await Task.Run(() => updates!.DownloadAsync(m, true, CancellationToken.None));
            if (IsDisposed)
            {
                return;
            }
            if (r.Outcome != CheckOutcome.Ready || r.Pending == null)
            {
                ShowNotice(ZensaVik.Core.Updates.UpdateNotices.DownloadFailed(m.Version.ToString(),
                    r.Problem != null && r.Problem.Contains("tomorrow")), null);
                return;
            }
            // The download is done: restart into it straight away.
            updateWorking = false;
            // Only installed copies can self-install. Others hand the downloaded file to the
            // system to run.
            if (updates!.Installed)
            {
                RestartIntoUpdate(userAsked: true);
            }
            else
            {
                // Not an installed copy: run the downloaded file itself.
                StartDownloadedInstall(r.Pending);
            }
        }
        catch (Exception ex)
        {
            Diag.Warn("Installing the update on a click failed", ex);
        }
        finally
        {
            updateWorking = false;
        }
    }

    /// <summary>Runs a downloaded update in a copy that isn't installed, and clears the banner.</summary>
    private void StartDownloadedInstall(PendingUpdate p)
    {
        try
        {
            // If the file can't be started, the catch shows the DidntStart notice instead of
            // hiding the box.
            WindowsUpdates.StartDownloaded(p.File);
            Diag.Info("Started the downloaded ZensaVik " + p.Version + " to install it.");
            HideNotice();   // the new copy takes the job from here
        }
        catch (Exception ex)
        {
            Diag.Warn("Starting the downloaded ZensaVik failed", ex);
            ShowNotice(ZensaVik.Core.Updates.UpdateNotices.DidntStart);
        }
    }

    /// <summary>If a downloaded copy is waiting and the policy and this screen allow it, restart into it.
    /// Returns whether it did.</summary>
    private bool InstallWhenSafe()
    {
        // Returns false with no updater, a restart already under way, or a copy that isn't
        // installed.
        if (updates == null || closingForUpdate || !updates.Installed)
        {
            return false;
        }
        PendingUpdate? p = updates.Pending;
        if (p == null || !updates.ShouldInstallPending())
        {
            return false;
        }
        // Example: a required update with an unmanaged policy is WhenSafe. A required update under
        // an IT Manual policy is OnClick, or Offer once the user approved.
        InstallWhen when = p.Required && (!updates.Policy.Managed || updates.Policy.Mode == AutoUpdateMode.On)
            ? InstallWhen.WhenSafe
            : (updates.Policy.Mode == AutoUpdateMode.On || p.UserApproved)
                ? InstallWhen.Offer
                : InstallWhen.OnClick;
        // CanInstallNow weighs busy state, hidden window, idle screen and urgency.
        if (!UpdatePlanner.CanInstallNow(BusyForClose, !Visible, IdleScreen, when, false))
        {
            return false;
        }
        return RestartIntoUpdate();
    }

    /// <summary>Installs the downloaded update, launches the new copy and closes this one. Returns whether
    /// it did. userAsked: the user chose it, so being busy is always explained.</summary>
    private bool RestartIntoUpdate(bool userAsked = false)
    {
        if (updates == null || closingForUpdate || !updates.Installed)
        {
            return false;
        }
        // A busy app never restarts. A hidden window with no user request fails silently and is
        // retried later.
        if (BusyForClose)
        {
            if (userAsked || Visible)
            {
                ShowError("Finish what you're doing first. ZensaVik updates when it's free.");
            }
            return false;
        }
        SelfUpdate installer = WindowsUpdates.SelfUpdater();
        UseWaitCursor = true;
        // The wait cursor covers only the install step.
        SelfUpdate.Outcome o = updates.InstallPending(installer);
        UseWaitCursor = false;
        if (!o.Ok)
        {
            Log("ZensaVik couldn't update: " + o.Problem + ". It stays on " + updates.Current + ".");
            HideNotice();
            return false;
        }
        // A window hidden in the tray restarts into the tray with the "--tray" argument.
        bool startInTray = !Visible;
        // Both flags are set before the new copy starts, so the close and visibility handlers do
        // not try to install again.
        exiting = closingForUpdate = true;
        // The single-instance lock is released so the new copy can take it.
        AppStart.ReleaseInstance();
        try
        {
            WindowsInstall.StartInstalled(startInTray ? ["--tray"] : []);
        }
        catch (Exception ex)
        {
            Diag.Error("Starting the updated ZensaVik failed", ex);
            // On a failed launch the install is rolled back and the flags are reset. The app
            // carries on at its current version.
            updates.UndoInstall(installer);
            AppStart.ReacquireInstance(OnInstanceMessage);   // a second click needs the lock again before installing
            exiting = closingForUpdate = false;
            Log("ZensaVik couldn't restart into the new version, so it stays on " + updates.Current + ".");
            return false;
        }
        Diag.Info("Restarting into the update" + (startInTray ? " (in the tray)" : "") + ".");
        // Posted so this method returns true to its caller before the exit runs.
        BeginInvoke(new Action(Application.Exit));
        return true;
    }

    /// <summary>The app is closing for another reason while an update is downloaded: install it as the app
    /// goes, so the next launch is already the new version. Not on a Windows shutdown or a Task Manager
    /// close, nor while a send is working.</summary>
    private void InstallOnExit(CloseReason reason)
    {
        // Skipped during an update restart or an installer hand-off, and on a Windows shutdown or
        // Task Manager close.
        if (updates == null || closingForUpdate || closingForInstaller || reason is CloseReason.WindowsShutDown or CloseReason.TaskManagerClosing)
        {
            return;
        }
        // A send that's working keeps the update waiting for the next launch.
        if (SendBusy || !updates.ShouldInstallPending())
        {
            return;
        }
        try
        {
            // A failed install is logged only as an exception. A false Ok leaves the update
            // waiting for the next launch.
            if (updates.InstallPending(WindowsUpdates.SelfUpdater()).Ok)
            {
                Diag.Info("Installed the waiting update as ZensaVik closed.");
            }
        }
        catch (Exception ex)
        {
            Diag.Error("Installing the waiting update as ZensaVik closed failed", ex);
        }
    }

}
