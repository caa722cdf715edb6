/*
 * Describes the ways a link email can be sent and chooses among them from one Environment picture:
 * what Outlook is installed, which account sign-ins are ready, the practice address and whether
 * the practice allows the server. Options lists the offers, BestFit ranks the ways, and Preselect
 * keeps the saved way only while it still works. MoveOffServer rewrites a saved server choice and
 * returns the sentence telling the user. The saved setting holds only server, account, outlook or
 * mailto. IdFor turns an account into the business or free offer by its domain, and
 * SuggestBusiness, MailDomains and Domain decide which domains are free. EmailLine and Label give
 * the status text.
 */
using System.Globalization;

namespace ZensaVik.Core;

/// <summary>How a link email gets made: by ZensaVik's mail service, from
/// the sender's own account, in classic Outlook, or in the default mail app.</summary>
public static class SendWays
{
    /// <summary>
    /// The values stored in AppSettings.SendBy; anything unknown is read as the mail app.
    /// </summary>
    public const string Server = "server";
    public const string Account = "account";
    public const string Outlook = "outlook";
    public const string Mailto = "mailto";

    /// <summary>The ways a link email can be sent, as ids.</summary>
    public static readonly string[] Keys = [Server, Account, Outlook, Mailto];

    /// <summary>
    /// Offer ids that both map to the account way, split by whether the address is free mail.
    /// </summary>
    public const string Business = "business";
    public const string Free = "free";
    public const string FallbackHeading = "If none of these work with your email";

    public const string ServerCaution =
        "Sent by ZensaVik's separate mail service, which never has your files.";
    public const string ServerOff =
        "Your practice has switched off \"Let ZensaVik send it\". Send links from your own email.";
    public const string ServerRequestNote =
        "For request emails it doesn't reduce security: the link carries no file key.";

    /// <summary>Asked before the server way is chosen.</summary>
    public const string ServerConfirm =
        "Use \"Let ZensaVik send it\" only if your practice has no email ZensaVik can sign in to and no Outlook or email app on this PC (for example, Bigpond email with no mail app).\n\n" +
        "Sent by ZensaVik's separate mail service, which never has your files.\n\n" +
        "For request emails it doesn't reduce security: the link carries no file key.\n\n" +
        "Use it anyway?";

    /// <summary>
    /// A code string kept beside the ServerOff message.
    /// </summary>
    public const string ServerOffCode = "server_email_off";

    /// <summary>Everything that decides the shape of the options. Gathered once, so
    /// the offers, which one is chosen at first, and the note under it read the same
    /// picture instead of each re-deriving it.</summary>
    public record Environment(
        string Outlook,
        bool MicrosoftReady,
        bool GoogleReady,
        string PracticeEmail = null,
        bool ServerAllowed = true);

    /// <summary>
    /// An option with Unavailable set is shown but can't be chosen, and a Fallback option is never
    /// kept by Preselect.
    /// </summary>
    public record Option(
        string Id,
        string SendBy,
        string Title,
        string Detail,
        string Unavailable = null,
        string Note = null,
        bool Suggested = false,
        bool Fallback = false);

    /// <summary>The offers, in order: the two account options, classic Outlook, the
    /// mail app, and the server as a fallback. An option that can't work yet is still
    /// listed, with the reason.</summary>
    public static IReadOnlyList<Option> Options(Environment env)
    {
        // Either ready sign-in turns on both account offers.
        bool modern = env.MicrosoftReady || env.GoogleReady;
        bool business = SuggestBusiness(env);

        // Classic Outlook is offered only when Outlook is "classic". "new" gets its own reason
        // because the mail-app way covers it.
        IReadOnlyList<Option> options =
        [
            new(Business, Account, "Microsoft 365 or Google Workspace",
                "Sends from your address, with a copy in Sent.",
                modern ? null : "Not available yet",
                Note: env.MicrosoftReady && !env.GoogleReady ? "Google Workspace: coming soon" : null,
                Suggested: business && modern),
            new(Free, Account, "Outlook.com or Gmail",
                "Sign in to your free account. Sends from your address.",
                Unavailable: modern ? null : "Coming soon",
                Note: env.MicrosoftReady && !env.GoogleReady ? "Gmail: coming soon" : null),
            new(Outlook, Outlook, "Classic Outlook on this PC",
                "Opens a ready email. You click Send.",
                env.Outlook == "classic" ? null
                    : env.Outlook == "new" ? "Not with the new Outlook: choose Your email app"
                    : "Classic Outlook isn't installed"),
            new(Mailto, Mailto, "Your email app",
                "Opens a new email in your email app, including the new Outlook."),
            new(Server, Server, "Let ZensaVik send it",
                "From noreply@mailer.example. Replies go to your practice email.",
                Fallback: true),
        ];

        // A practice that has switched it off won't be offered it.
        return env.ServerAllowed ? options : options.Where(o => o.Id != Server).ToList();
    }

    /// <summary>Where a server setting goes once the practice has switched it off, as a
    /// sentence, or null if nothing needs to change.</summary>
    public static string MoveOffServer(AppSettings s, Environment env)
    {
        // Only a server choice under a practice switch-off needs moving; otherwise the setting is
        // left alone.
        if (!s.ServerEmailOff || s.SendBy != Server)
            return null;

        // BestFit never returns the server way, so the replacement is always the account, Outlook
        // or the mail app.
        string next = BestFit(env with { ServerAllowed = false },
            s.HasMailAccount, s.MailAccountAddress);
        // An account-type fit becomes the account only if one is signed in. Without one it falls
        // back to Outlook or the mail app, the same as DefaultFor. The setting is changed in
        // place.
        s.SendBy = next is Business or Free ? (s.HasMailAccount ? Account : DefaultFor(env, false))
                   : next == Outlook ? Outlook : Mailto;

        string moved = s.SendBy switch
        {
            Account => "go from " + s.MailAccountAddress + ".",
            Outlook => "open in Outlook.",
            _ => "open in your email app.",
        };
        // For example, a signed-in account at a business domain gives "...so your link emails now
        // go from" plus that address.
        return "Your practice has switched off \"Let ZensaVik send it\", so your link emails now " + moved;
    }

    /// <summary>The default for someone who has not set this up before: the account if
    /// there is one (the whole point), otherwise whatever opens a draft.</summary>
    public static string DefaultFor(Environment env, bool hasAccount)
        => hasAccount ? Account : (env.Outlook == "classic" ? Outlook : Mailto);

    /// <summary>The way this picture suits best: the account's option if there is one,
    /// or a business that can sign in, else classic Outlook, else the mail app.</summary>
    public static string BestFit(Environment env, bool hasAccount, string accountAddress = null)
    {
        // A signed-in account always wins, with its domain deciding between the free and business
        // offers.
        if (hasAccount)
            return MailDomains.IsFree(Domain(accountAddress)) ? Free : Business;
        // With no account, a practice address at a non-free domain suggests business sign-in, but
        // only once a sign-in is ready.
        if (SuggestBusiness(env) && (env.MicrosoftReady || env.GoogleReady))
            return Business;
        return env.Outlook == "classic" ? Outlook : Mailto;
    }

    /// <summary>What the first screen selects: what worked last time while it still
    /// makes sense, otherwise the best fit. A way that needs an account but has lost
    /// it is not kept.</summary>
    public static string Preselect(Environment env, AppSettings s)
    {
        // The saved way is mapped to an offer id before it is compared with the offers.
        string saved = IdFor(s);
        Option offer = Options(env).FirstOrDefault(o => o.Id == saved);
        // The saved way is kept only after setup, while its offer is still listed and available
        // and is not the fallback, and, for account offers, while an account is still signed in. A
        // saved server choice therefore always goes to BestFit.
        bool kept = s.SetupDone && offer is { Unavailable: null, Fallback: false }
            && (saved is not (Business or Free) || s.HasMailAccount);
        return kept ? saved : BestFit(env, s.HasMailAccount, s.MailAccountAddress);
    }

    /// <summary>Which offer a saved way belongs to: the account option that signs in at
    /// its domain, or the other way it was sent from.</summary>
    public static string IdFor(AppSettings s) => s.SendBy switch
    {
        Server => Server,
        Account => MailDomains.IsFree(Domain(s.MailAccountAddress)) ? Free : Business,
        Outlook => Outlook,
        _ => Mailto,
    };

    /// <summary>A business mailbox: a practice address whose domain is not
    /// free mail.</summary>
    public static bool SuggestBusiness(Environment env)
    {
        // A missing or too-short practice address gives no domain, which counts as free, so no
        // business is suggested.
        string domain = Domain(env.PracticeEmail);
        return domain != null && !MailDomains.IsFree(domain);
    }

    /// <summary>The lowercased domain of an address, or null if there isn't one.</summary>
    public static string Domain(string address)
    {
        string mail = address?.Trim() ?? "";
        int at = mail.LastIndexOf('@');
        return at > 0 && at < mail.Length - 3 ? mail[(at + 1)..].ToLowerInvariant() : null;
    }

    /// <summary>The line under the filed confirmation when the server sent it.</summary>
    public static string EmailLine(ZensaVik.Contracts.TransferSummary t)
    {
        // No status means the server didn't send this one, so there is no line.
        if (t.EmailStatus is null)
            return null;
        // A time with no kind is taken as UTC before it is shown in local time, in Australian
        // day-month format.
        string when = t.EmailedAt is { } at
            ? " (" + (at.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(at, DateTimeKind.Utc) : at)
                .ToLocalTime().ToString("d MMM h:mm tt", CultureInfo.GetCultureInfo("en-AU")) + ")"
            : "";
        // Any status other than "failed" reads as sent.
        return t.EmailStatus == "failed"
            ? "ZensaVik couldn't send the email (server-sent)" + when + ". The link still works if you send it another way."
            : "Link emailed by ZensaVik (server-sent)" + when + ".";
    }

    /// <summary>How the sender choice shows up in the status line, for resend and the
    /// receipt.</summary>
    public static string Label(string sendBy, string accountAddress)
        => sendBy switch
        {
            Server => "ZensaVik sends it (fallback)",
            Account => "From " + accountAddress + " (ZensaVik sends it)",
            Outlook => "Open it in Outlook",
            _ => "Open it in your email app",
        };
}
