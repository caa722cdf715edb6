/*
 * Opens a records-out link through the cloud client and, when someone else already claimed it,
 * asks before claiming it with takeOver; only then is the wizard shown modally on the opened local
 * record.
 */
using System.Windows.Forms;
using ZensaVik.Core;
using ZensaVik.Platform.Windows;

namespace PDFCompressor;

/// <summary>Opens a records-out link, offering to take it over when someone else already started it</summary>
internal static class RecordsOutForm
{
    public static async Task OpenLinkAsync(IWin32Window owner, AppSettings settings, CloudClient cloud,
        RecordsOutLink link, Func<Task>? checkNow)
    {
        CloudClient.RecordsOutOpenResult opened;
        // Only cloud, HTTP and IO failures become a message that ends the open; other exceptions
        // reach the caller.
        try { opened = await cloud.OpenRecordsOutAsync(link, RecordsOutFolder, CancellationToken.None); }
        catch (Exception ex) when (ex is CloudException or HttpRequestException or IOException)
        {
            MessageBox.Show(owner, ex.Message, "Transfer out", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var by = opened.ClaimedBy;
        // A null ClaimedBy skips the prompt; a declined or failed takeover returns before the
        // wizard is shown.
        if (by != null && !await TakeOverAsync(owner, cloud, opened.Local, by))
            return;

        using var wizard = new RecordsOutWizardForm(settings, cloud, opened.Local, checkNow);
        wizard.ShowDialog(owner);
    }

    public static async Task<bool> TakeOverAsync(IWin32Window owner, CloudClient cloud, RecordsOutLocal local, string by)
    {
        if (!Ask.Show(owner, "\uE716", $"{by} started this", "Two people sending the same records is a mistake. Take it over?", "Take over", "Leave it"))
            return false;
        try { await cloud.ClaimRecordsOutAsync(local, takeOver: true, CancellationToken.None); return true; }
        catch (CloudException ex) { MessageBox.Show(owner, ex.Message, "Transfer out"); return false; }
    }

    /// <summary>
    /// The parent folder of the received-files folder, with "Records out" joined on, is passed to
    /// every open.
    /// </summary>
    public static string RecordsOutFolder => Path.Combine(Path.GetDirectoryName(WindowsPlatform.ReceivedFiles.Folder)!, "Records out");
}
