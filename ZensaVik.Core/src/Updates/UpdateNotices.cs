/*
 * Builds every user-facing update message as a Notice that carries its text, a NoticeKind and an
 * optional button label taken from the action constants. Fixed messages are properties that build
 * a new Notice on each read. Messages that depend on a version or situation are methods that
 * choose their wording from flags. The managed, overnight and ask-IT sentences are appended to a
 * base sentence, and each starts with a space so it reads as a second sentence.
 */
namespace ZensaVik.Core.Updates;

/// <summary>
/// What the updater has to say, and what the button beside it should be called.
///
/// The words live in ONE place and the desktop window renders them - it doesn't write sentences of
/// its own - so there is nothing for the two to drift apart on. A managed PC is said, plainly,
/// that it doesn't update itself: pretending otherwise tells a person to spend hours on a button
/// that cannot work.
/// </summary>
public static class UpdateNotices
{
    public const string RestartAction = "Restart to update";
    public const string RestartNowAction = "Restart now";
    public const string InstallAction = "Install";
    public const string DownloadAction = "Download";
    public const string WhatsNewAction = "What's new";

    public static Notice Checking => new("Checking for updates...", NoticeKind.Info);

    public static Notice Ready(string version) =>
        new($"ZensaVik {version} is ready.", NoticeKind.Info, RestartAction);

    /// <summary>
    /// Same text as RequiredInstall. Only the button differs, so the label tells the user whether a
    /// restart or an install finishes the update.
    /// </summary>
    public static Notice RequiredReady => new("This update is required for security.",
        NoticeKind.Warning, RestartNowAction);
    public static Notice RequiredDownloading => new("This update is required for security. Downloading...",
        NoticeKind.Warning);
    public static Notice RequiredInstall => new("This update is required for security.",
        NoticeKind.Warning, InstallAction);

    /// <summary>
    /// A paragraph about updates that means nothing to an IT department reads as "go find the
    /// button" - so a managed PC is told, in the same breath, that it doesn't update itself.
    /// </summary>
    public static Notice Available(string version, bool installed, bool required, bool managed)
    {
        // Required wins over every other flag: version, installed and managed are ignored, and the
        // Install button is always offered.
        if (required) return RequiredInstall;
        // Example: Available("2.1", true, false, true) gives "ZensaVik 2.1 is available. Your IT
        // manages updates." with Install. When not installed, the text names no version, drops the
        // managed sentence and offers Download.
        return installed
            ? new Notice($"ZensaVik {version} is available.{(managed ? Managed : "")}", NoticeKind.Info, InstallAction)
            : new Notice("A newer version is available.", NoticeKind.Info, DownloadAction);
    }

    /// <summary>An update IT installs, either overnight or when asked.</summary>
    public static Notice AvailableFromIT(string version, bool required, bool automatic)
    {
        var sentence = automatic ? Overnight : AskIT;
        // No action is ever attached here. A required update drops the version, so ("2.1", true,
        // false) reads "This update is required for security. Ask your IT to update it."
        return required
            ? new Notice("This update is required for security." + sentence, NoticeKind.Warning)
            : new Notice($"ZensaVik {version} is available.{sentence}", NoticeKind.Info);
    }

    public static Notice Downloading(string version) => new($"Downloading ZensaVik {version}...", NoticeKind.Info);

    public static Notice UpToDate(string current, bool managed) =>
        new($"ZensaVik {current} is up to date.{(managed ? Managed : "")}", NoticeKind.Good);

    public static Notice CheckFailed =>
        new("Couldn't check for updates. Try again later.", NoticeKind.Warning);

    /// <summary>
    /// With tomorrow true, "2.1" reads "ZensaVik 2.1 didn't download. It tries again tomorrow."
    /// </summary>
    public static Notice DownloadFailed(string version, bool tomorrow) =>
        new($"ZensaVik {version} didn't download. " + (tomorrow ? "It tries again tomorrow." : "Try again later."),
            NoticeKind.Warning);

    public static Notice NothingNewer => new("No newer version yet. Try again later.", NoticeKind.Info);
    public static Notice AlreadyDownloading => new("ZensaVik is already downloading an update.", NoticeKind.Info);
    public static Notice NotAvailable => new("Updates aren't available on this PC.", NoticeKind.Info);

    public static Notice DidntStart =>
        new("The new version didn't start. Try again later.", NoticeKind.Warning);

    /// <summary>
    /// Without notes the Action is null, so no button is offered.
    /// </summary>
    public static Notice Updated(string version, bool hasNotes) =>
        new($"Updated to {version}.", NoticeKind.Good, hasNotes ? WhatsNewAction : null);

    // What the offer is, because "install it automatically" and "install it yourself" are
    // instructions someone can act on rather than a promise to park on a shared computer.
    private const string Managed = " Your IT manages updates.";
    private const string AskIT = " Ask your IT to update it.";
    private const string Overnight = " It installs overnight.";
}
