/*
 * What the Status tab's transfer rows do. A row's one action (TransferDashboard names it) opens the
 * form for that step: collecting what arrived through Received, the consent review, the finish
 * form, a reminder to the previous practice, or the records-out wizard, opening a request that was
 * delivered to this practice's ZensaVik first when this PC hasn't got it yet. The "…" menu adds the
 * rest: opening the consent or the note, reminding, and cancelling a transfer in. Each returns the
 * line the Status tab shows afterwards, or null to show nothing.
 */
using ZensaVik.Contracts;
using ZensaVik.Core;
using ZensaVik.Platform.Windows;

namespace PDFCompressor;

/// <summary>The actions behind the Status tab's transfer rows and their menus.</summary>
internal sealed class TransferRowActions(IWin32Window owner, AppSettings settings, CloudClient cloud,
    Func<Task> checkReceived, Func<IWin32Window, Task> openReceived, Action<string, bool> notice)
{
    /// <summary>The row's own action, from its button, Enter or a double-click.</summary>
    public async Task<(string text, bool problem)?> ActAsync(TransferRow row, object source)
    {
        try
        {
            switch (source)
            {
                case TransferInSource { Local: null }:
                    return ("This transfer was set up on another PC. Carry on there.", false);
                case TransferInSource src when row.ActionLabel == TransferDashboard.Collect:
                    // Received collects it, and the consent review or finish form follows on from there.
                    await openReceived(owner);
                    return null;
                case TransferInSource src when row.ActionLabel == TransferDashboard.Review:
                {
                    using var wizard = new RecordsWizardForm(settings, cloud, src.Local!);
                    return wizard.ShowDialog(owner) == DialogResult.OK ? (wizard.Result, false) : null;
                }
                case TransferInSource src when row.ActionLabel == TransferDashboard.Finish:
                {
                    using var finish = new RecordsFinishForm(settings, cloud, src.Local!, src.Server);
                    return finish.ShowDialog(owner) == DialogResult.OK ? (finish.Result, false) : null;
                }
                case TransferInSource src when row.ActionLabel == TransferDashboard.Remind:
                    return await RemindAsync(src);
                case TransferOutSource src when row.ActionLabel is TransferDashboard.Open or TransferDashboard.Finish:
                    return await OpenOutAsync(src);
            }
        }
        catch (Exception ex) when (ex is CloudException or HttpRequestException or IOException)
        {
            Diag.Warn("A transfer action failed", ex);
            return (ex.Message, true);
        }
        return null;
    }

    /// <summary>The row's "…" menu. Each item runs through <paramref name="run"/>, which shows its answer.</summary>
    public void FillMore(ContextMenuStrip menu, object source, Func<Func<Task<(string, bool)?>>, Task> run)
    {
        if (source is TransferInSource { Local: { } local } inSource)
        {
            if ((local.ConsentPdfPath ?? local.PaperConsentPath) is { } consent)
                menu.Items.Add("Open the consent", null, (_, _) => OpenFile(consent));
            if (inSource.Server.Status == "waiting_records")
                menu.Items.Add("Remind the practice", null, async (_, _) => await run(() => Catch(() => RemindAsync(inSource))));
            if (inSource.Server.Status is "waiting_consent" or "signed" or "waiting_records")
                menu.Items.Add("Cancel the transfer...", null, async (_, _) => await run(() => Catch(() => CancelAsync(local))));
        }
        else if (source is TransferOutSource outSource)
        {
            menu.Items.Add("Open", null, async (_, _) => await run(() => Catch(() => OpenOutAsync(outSource))));
            if (outSource.Local?.NotePdfPath is { } note)
                menu.Items.Add("Open the note", null, (_, _) => OpenFile(note));
        }
    }

    private async Task<(string, bool)?> RemindAsync(TransferInSource src)
    {
        notice("Reminding " + (src.Local?.OldPracticeName ?? "the previous practice") + "...", false);
        await cloud.RemindRecordsAsync(src.Server.TransferId, CancellationToken.None);
        return ("Reminder sent to " + (src.Local?.OldPracticeName ?? "the previous practice") + ".", false);
    }

    private async Task<(string, bool)?> CancelAsync(RecordsTransferLocal local)
    {
        if (!Ask.Show(owner, "\uE711", "Cancel this transfer?",
                "Its links stop working, and its files are deleted from this PC.", "Cancel the transfer", "Keep it"))
            return null;
        var keep = new[] { WindowsPlatform.ReceivedFiles.Folder, RecordsWizardForm.RecordsFolder };
        await cloud.CancelRecordsTransferAsync(local.TransferId, local, keep, CancellationToken.None);
        return (local.PatientName + "'s transfer is cancelled.", false);
    }

    /// <summary>The records-out wizard for a request, opened from this practice's ZensaVik when this PC
    /// hasn't got it yet.</summary>
    private async Task<(string, bool)?> OpenOutAsync(TransferOutSource src)
    {
        var local = src.Local;
        if (local is null)
        {
            if (!src.Server.Delivered) return ("Open this request from the link in its email.", false);
            var opened = await cloud.OpenDeliveredAsync(src.Server, RecordsOutForm.RecordsOutFolder,
                check => PracticeKeyForm.AskCode(owner, check, cloud.OwnPracticeCode), CancellationToken.None);
            if (opened.ClaimedBy is { } by && !await RecordsOutForm.TakeOverAsync(owner, cloud, opened.Local, by))
                return null;
            local = opened.Local;
        }
        using var wizard = new RecordsOutWizardForm(settings, cloud, local, checkReceived);
        wizard.ShowDialog(owner);
        return wizard.Result.Length > 0 ? (wizard.Result, false) : null;
    }

    /// <summary>A menu item's failure becomes its answer, as the row's own action's does.</summary>
    private static async Task<(string, bool)?> Catch(Func<Task<(string, bool)?>> action)
    {
        try { return await action(); }
        catch (Exception ex) when (ex is CloudException or HttpRequestException or IOException)
        {
            Diag.Warn("A transfer action failed", ex);
            return (ex.Message, true);
        }
    }

    private static void OpenFile(string path)
    {
        try { Shell.OpenFile(path); }
        catch (Exception ex) { Diag.Warn("Couldn't open a transfer's file", ex); }
    }
}
