/*
 * Decides whether this PC may send secure links by checking, in a fixed order, whether the PC was
 * removed, whether the licence has expired or is missing, whether the subscription is active and
 * whether the plan includes secure links. It returns the first problem found, with its single fix.
 * It also finds the first file over the plan's per-file limit and wraps a cloud client so callers
 * can ask whether sending is available and why not.
 */
namespace ZensaVik.Core;

using ZensaVik.Contracts;

/// <summary>
/// Whether this PC can send secure links, why not (with the one fix to offer), and the
/// per-file size check against the plan's limit.
/// </summary>
public static class SecureLinks
{
    /// <summary>The portal where a plan is renewed or upgraded.</summary>
    public const string Portal = "my.practiceportal.example";

    /// <summary>Secure links for this PC, available while the cloud client allows sending.</summary>
    public static ISecureLinks For(CloudClient cloud) => new Licensed(cloud);

    /// <summary>
    /// Why this PC can't send, with the one route out of it shown as a prompt's action,
    /// or null when it can send.
    /// </summary>
    public static LinkBlock? Block(
        Licence? licence, DateTimeOffset now, bool activated = true, bool retired = false)
    {
        // A removed PC is always told to activate, even when it still holds a valid licence,
        // because this check runs first.
        if (retired)
            return new LinkBlock(
                "This PC was removed from the practice, so it can't send files. " +
                "To use it again, activate it (Menu > Activate ZensaVik).",
                "This PC was removed from the practice", LinkFix.Activate);
        // Expiry is checked before the null case, and a null licence simply falls through to it,
        // so an expired licence asks for a reconnect rather than a renewal.
        if (licence is not null && licence.Expired(now))
            return new LinkBlock(
                "ZensaVik needs to check this PC's licence before it can send. " +
                "Connect to the internet and restart ZensaVik.",
                "Licence needs checking", LinkFix.Connect);
        // With no licence, activated tells a failed check (reconnect) apart from a PC that was
        // never activated.
        if (licence is null)
            return activated
                ? new LinkBlock(
                    "ZensaVik couldn't check this PC's licence, so it can't send. " +
                    "Connect to the internet and restart ZensaVik, or activate again (Menu > Activate ZensaVik).",
                    "Licence couldn't be checked", LinkFix.Connect)
                : new LinkBlock(
                    "Activate ZensaVik to send files. Every send is a secure link, " +
                    "which needs your practice's activation key.",
                    "Activate ZensaVik to send files", LinkFix.Activate);
        // Only the state "closed" leads to support; every other state without core access is
        // treated as ended or unpaid.
        if (!licence.Core)
            return licence.State == "closed"
                ? new LinkBlock(
                    "Your practice's ZensaVik account is closed, so it can't send. " +
                    "Contact ZensaVik support to reopen it.", "Account closed", LinkFix.Support)
                : new LinkBlock(
                    "Your practice's subscription has ended or is unpaid, so ZensaVik can't send. " +
                    "An Owner or Billing person can renew at my.practiceportal.example.",
                    "Subscription ended or unpaid", LinkFix.Renew);
        // Null, meaning the PC can send, comes back only when every earlier check passed and the
        // plan includes secure links.
        return licence.SecureLinks
            ? null
            : new LinkBlock(
                "Your plan doesn't include secure links, so ZensaVik can't send files. " +
                $"An Owner or Billing person can change the plan at {Portal}, or contact support.",
                "Not included in your plan", LinkFix.Upgrade);
    }

    /// <summary>
    /// The first of the files larger than the plan's per-file maximum, or null when
    /// every file is within it (or the plan sets no maximum, <=0). A message naming the
    /// file and its size, or null. Pure.
    /// </summary>
    public static string? TooBig(IEnumerable<(string Name, long Bytes)> files, long maxFileBytes)
    {
        // With a limit of 10 and files (a, 5), (b, 12), (c, 20), b is returned. When no file is
        // over the limit, FirstOrDefault gives the default tuple, whose Name is null.
        var hit = maxFileBytes > 0 ? files.FirstOrDefault(f => f.Bytes > maxFileBytes) : (Name: (string?)null, Bytes: 0L);
        return hit.Name is null
            ? null
            : $"{hit.Name} ({Sizes.MB(hit.Bytes)}) is over your plan's {Sizes.Limit(maxFileBytes)} limit for one file. " +
              $"Remove it, or ask an Owner or Billing person to upgrade the plan at {Portal}.";
    }

    private sealed class Licensed(CloudClient cloud) : ISecureLinks
    {
        /// <summary>
        /// Each property asks the cloud client again, and Why is empty when nothing blocks.
        /// </summary>
        public bool Available => cloud.SendBlock() is null;
        public string Why => cloud.SendBlock()?.Why ?? "";
    }
}
