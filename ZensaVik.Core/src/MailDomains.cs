namespace ZensaVik.Core;

/// <summary>Which addresses are free mail, and which of those ZensaVik
/// can sign in with.</summary>
public static class MailDomains
{
    /// <summary>Personal domains the app can actually sign into.</summary>
    private static readonly HashSet<string> SignInFree = new(StringComparer.OrdinalIgnoreCase)
    {
        "outlook.com", "outlook.com.au", "hotmail.com", "hotmail.com.au",
        "hotmail.co.uk", "live.com", "live.com.au", "msn.com",
        "gmail.com", "googlemail.com",
    };

    /// <summary>Other free providers.</summary>
    private static readonly HashSet<string> ProviderMail = new(StringComparer.OrdinalIgnoreCase)
    {
        "bigpond.com", "bigpond.net.au", "bigpond.com.au", "telstra.com",
        "optusnet.com.au", "optus.com.au", "iinet.net.au", "westnet.com.au",
        "internode.on.net", "tpg.com.au", "dodo.com.au", "aapt.net.au",
        "ozemail.com.au", "people.net.au", "adam.com.au", "exetel.com.au",
        "yahoo.com", "yahoo.com.au", "ymail.com", "icloud.com", "me.com",
        "mac.com", "aol.com", "proton.me", "protonmail.com", "zoho.com",
    };

    /// <summary>Free mail of any kind, or no domain at all. Free usernames often look
    /// like a name, so the domain is the test.</summary>
    public static bool IsFree(string domain)
        => domain is null || SignInFree.Contains(domain) || ProviderMail.Contains(domain);

    /// <summary>Whether ZensaVik could sign in with an address at this domain. Other
    /// providers' mail is free but can't be signed in with.</summary>
    public static bool CanSignIn(string domain) => domain is not null && SignInFree.Contains(domain);
}
