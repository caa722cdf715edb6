/*
 * Classifies an address as a personal Microsoft or Google service, an internet provider's free
 * mail, a Microsoft 365 or Google Workspace domain, or Unknown. The domain name is checked first,
 * and the caller-supplied MX host list is only consulted when the domain decides nothing.
 */
namespace ZensaVik.Core;

// Finds the email service behind a client address, from the address itself and
// the domain's mail-exchange records.  Nothing here asks the network: the
// caller looks up the MX hosts and passes them in.
public static class MailDetect
{
    // domains owned by the service itself — no DNS needed
    private static readonly string[] OutlookCom =
        { "outlook.com", "outlook.com.au", "hotmail.com", "hotmail.com.au",
          "hotmail.co.uk", "live.com", "live.com.au", "msn.com" };
    private static readonly string[] Gmail = { "gmail.com", "googlemail.com" };

    // "jo@Office.Example.org" -> "office.example.org"; null when it isn't an address
    public static string? Domain(string? email)
    {
        var at = email?.Trim();
        if (at is null) return null;
        var i = at.LastIndexOf('@');
        return i <= 0 || i == at.Length - 1 ? null : at[(i + 1)..].ToLowerInvariant();
    }

    // who delivers for this address: the personal services by domain,
    // otherwise the mail-exchange records
    public static MailService From(string? email, IReadOnlyList<string> mx)
    {
        var domain = Domain(email);
        if (domain is null) return MailService.Unknown;
        // The personal domains are checked before MailDomains.IsFree, so they keep their own
        // service even if IsFree would also match them.
        if (OutlookCom.Contains(domain)) return MailService.OutlookCom;
        if (Gmail.Contains(domain)) return MailService.Gmail;
        // a free-mail domain that isn't Microsoft's or Google's: the account
        // is at the internet provider.
        if (MailDomains.IsFree(domain)) return MailService.InternetProvider;
        foreach (var host in mx ?? Array.Empty<string>())
        {
            // MX names are trimmed, lowercased and stripped of the trailing root dot, so
            // "ASPMX.L.GOOGLE.COM." becomes "aspmx.l.google.com" and matches ".google.com"; the
            // first matching host in list order decides.
            var h = host.Trim().TrimEnd('.').ToLowerInvariant();
            if (h.EndsWith(".mail.protection.outlook.com") || h.EndsWith(".mail.protection.outlook.de")
                || h.EndsWith(".mx.microsoft"))
                return MailService.Microsoft365;
            if (h.EndsWith(".google.com") || h.EndsWith(".googlemail.com") || h == "smtp.google.com")
                return MailService.GoogleWorkspace;
        }
        return MailService.Unknown;
    }

    public static bool IsMicrosoft(MailService s) => s == MailService.Microsoft365 || s == MailService.OutlookCom;
    public static bool IsGoogle(MailService s) => s == MailService.GoogleWorkspace || s == MailService.Gmail;
}
