/*
 * Holds the first-run wizard's rules as static functions over AppSettings, so a screen only has to
 * ask them. Pages builds the walk order from two flags. Next, Back and IndexOf rebuild that list
 * on every call, so the caller must pass the same fromAccount and signIn values each time or
 * positions shift. The Problem methods return null to let a page go on and a message otherwise.
 * SaveYou, Choose and Finish are the only methods here that write settings. ShowAtStart and
 * AskWhoAtStart read SetupDone and IsSetUp in opposite ways, so at most one of them is true at
 * launch.
 */
using ZensaVik.Contracts;

namespace ZensaVik.Core;

/// <summary>
/// The setup wizard that runs the first time ZensaVik opens. It decides which pages exist and in what order, what
/// each page's Skip does, the checks each page makes, and what Finish writes. The window is a thin screen over these.
/// </summary>
public static class SetupWizard
{
    /// <summary>
    /// Used both as the test PDF's title and as the first argument to its Save call, so the two
    /// always match.
    /// </summary>
    public const string TestReference = "ZensaVik test";

    /// <summary>
    /// Declaration order is not the walk order; Pages alone decides which pages appear and where.
    /// For example, fromAccount false with no sign-in gives Activate, Practice, You, Email, Test,
    /// while fromAccount true with signIn gives Activate, You, Email, SignIn, Test. A page missing
    /// from the current list, such as Practice when fromAccount is true, counts as index 0. Next
    /// from it then gives the second page, and Back gives null.
    /// </summary>
    public enum Page { Activate, Practice, You, Email, SignIn, Test }

    /// <summary>The pages to walk, in order. Practice is left out when coming from an account. SignIn only joins the
    /// list when the Email page's answer needs one.</summary>
    public static IReadOnlyList<Page> Pages(bool fromAccount, bool signIn = false)
        => new List<Page> { Page.Activate }
            .Concat(fromAccount ? System.Array.Empty<Page>() : new[] { Page.Practice })
            .Concat(new[] { Page.You, Page.Email })
            .Concat(signIn ? new[] { Page.SignIn } : System.Array.Empty<Page>())
            .Concat(new[] { Page.Test })
            .ToArray();

    /// <summary>The page after <paramref name="p"/>, or null at the end.</summary>
    public static Page? Next(Page p, bool fromAccount, bool signIn = false)
    { var list = Pages(fromAccount, signIn); var i = IndexOf(p, fromAccount, signIn); return i + 1 >= list.Count ? null : list[i + 1]; }

    /// <summary>The page before <paramref name="p"/>, or null at the start.</summary>
    public static Page? Back(Page p, bool fromAccount, bool signIn = false)
    { var i = IndexOf(p, fromAccount, signIn); return i <= 0 ? null : Pages(fromAccount, signIn)[i - 1]; }

    /// <summary>Index of <paramref name="p"/> in the page list. It is 0 when a stored step is stale for the current
    /// shape, which puts the wizard back at the start rather than on a page that no longer exists.</summary>
    public static int IndexOf(Page p, bool fromAccount, bool signIn = false)
    { var i = Pages(fromAccount, signIn).ToList().IndexOf(p); return i < 0 ? 0 : i; }

    /// <summary>
    /// Test and any unnamed value fall to the last arm; only Practice's title changes with the
    /// terminology's OrgWord.
    /// </summary>
    public static string Title(Page p, Terminology terms) => p switch
    {
        Page.Activate => "Activate",
        Page.Practice => "Your " + terms.OrgWord,
        Page.You => "You",
        Page.Email => "How link emails go out",
        Page.SignIn => "Sign in to your email",
        _ => "Test",
    };

    /// <summary>Pages that have a Skip: every page except Practice and You.</summary>
    public static bool CanSkip(Page p) => p is not (Page.Practice or Page.You);

    /// <summary>Wording for a skippable page's button.</summary>
    public static string SkipText(Page p) => p == Page.Activate ? "I'll activate later" : "Skip";

    /// <summary>True while setup should be open on the next launch: it was never finished and nothing is set up.</summary>
    public static bool ShowAtStart(AppSettings s) => !s.SetupDone && !s.IsSetUp;

    /// <summary>Null when the Activate page can go on: it is already activated, or a key has been typed in.</summary>
    public static string? ActivateProblem(bool activated, string key)
        => !activated && key.Trim().Length == 0 ? "Paste your activation key, or choose \"I'll activate later\"." : null;

    /// <summary>Null when the practice details are complete enough to go on.</summary>
    public static string? PracticeProblem(string name, string phone, string email, Terminology? terms = null)
    {
        // With no terminology passed in, the wording falls back to the Health practice type's word
        // for the organisation.
        var what = (terms ?? Terminology.For(PracticeType.Health)).OrgWord;
        // Trim makes a name or phone of only spaces count as missing, and both are checked before
        // the email, so their message comes first.
        if (name.Trim().Length == 0 || phone.Trim().Length == 0) return "Enter the " + what + " name and phone number.";
        // A blank email is allowed; only a typed one has to pass IsAddress.
        return email.Trim().Length == 0 || LinkEmailText.IsAddress(email) ? null : "That " + what + " email doesn't look right.";
    }

    /// <summary>Null when "You" is complete enough to go on. That needs a name, an email that passes
    /// <see cref="LinkEmailText.IsAddress"/>, and a mobile number that is either blank or looks right.</summary>
    public static string? YouProblem(string name, string email, string mobile)
        => name.Trim().Length < 2 ? "Enter your name."
        : !LinkEmailText.IsAddress(email) ? "Enter your email address."
        : mobile.Trim().Length > 0 && Mobile.Normalise(mobile) is null ? "That mobile number doesn't look right."
        : null;

    /// <summary>Save the "You" details and mark the question as asked.</summary>
    public static void SaveYou(AppSettings s, string name, string email, string mobile)
    {
        // Clean caps the name at 100 characters, and a null from it is stored as empty, so
        // StaffName is never set to null here.
        s.StaffName = RecordSubject.Clean(name, max: 100) ?? "";
        // The email is stored with no check of its own; YouProblem is what tests it.
        s.StaffEmail = email.Trim();
        // Only a number that normalises is stored.
        s.StaffMobile = Mobile.Normalise(mobile) is null ? "" : mobile.Trim();
        // Setting WhoAsked keeps AskWhoAtStart false on later launches, whatever was saved.
        s.WhoAsked = true;
    }

    /// <summary>The email to pre-fill: what was entered, else the mail account's own address.</summary>
    public static string DefaultEmail(AppSettings s) => s.StaffEmail.Trim().Length > 0 ? s.StaffEmail.Trim()
        : s.HasMailAccount ? s.MailAccountAddress : "";

    /// <summary>The name to show in the box: the one entered, else the privacy acknowledgement's name, else null.</summary>
    public static string? StaffName(AppSettings s, PrivacyAck ack)
        => s.StaffName.Trim().Length > 0 ? s.StaffName.Trim() : ack.Name() is { Length: > 0 } name ? name : null;

    /// <summary>True when the who-are-you question should be asked at launch. That needs the wizard not to be
    /// showing, the question never asked before, setup done, and a name or email still missing.</summary>
    public static bool AskWhoAtStart(AppSettings s, bool wizardShown)
        => !wizardShown && !s.WhoAsked && (s.SetupDone || s.IsSetUp)
           && (s.StaffName.Trim().Length == 0 || !LinkEmailText.IsAddress(s.StaffEmail));

    /// <summary>
    /// The plain-words line at the top of the sign-in page for <paramref name="service"/>.
    /// <paramref name="googleReady"/> is whether signing in to Google is available in this build.
    /// </summary>
    public static string SignInLine(MailService service, bool googleReady) => service switch
    {
        MailService.Microsoft365 => "Your email is Microsoft 365. Sign in once, and ZensaVik sends from your address.",
        MailService.OutlookCom => "Sign in to your Outlook.com account once, and ZensaVik sends from your address.",
        MailService.GoogleWorkspace or MailService.Gmail when googleReady =>
            "Sign in to your Google account once, and ZensaVik sends from your address.",
        MailService.GoogleWorkspace or MailService.Gmail =>
            "Your email is Google. Signing in to Google is coming soon: go Back and choose Your email app for now.",
        MailService.InternetProvider =>
            "Internet-provider email can't be signed in to. Go Back and choose Your email app.",
        _ => "Sign in with the account your email belongs to.",
    };

    /// <summary>
    /// Null when <paramref name="choice"/> can be used. It must be available, and sending by the server needs the
    /// practice email for replies.
    /// </summary>
    public static string? ChoiceProblem(SendWays.Option choice, AppSettings s)
    {
        // An unavailable choice can't be chosen at all.
        if (choice.Unavailable != null) return choice.Unavailable;
        // Only the "server" way needs a reply address. The second half of the message depends on
        // whether PracticeAccount reports the settings as locked, and it names a different place
        // to add the email in each case.
        return choice.SendBy == "server" && !LinkEmailText.IsAddress(s.PracticeEmail)
            ? "ZensaVik needs your " + s.Words.Terms.OrgWord + " email for replies. "
              + (PracticeAccount.Locked(s) ? "Add it at my.portal.example." : "Add it in Practice setup.")
            : null;
    }

    /// <summary>
    /// Store the chosen way of sending. Choosing "account" leaves the stored way as it is.
    /// </summary>
    public static void Choose(AppSettings s, SendWays.Option choice)
    {
        // An "account" choice returns before touching SendBy, so whatever way was stored earlier
        // stays in place.
        if (choice.SendBy == "account") return;
        s.SendBy = choice.SendBy;
    }

    /// <summary>Mark setup done, so the wizard won't open again. Stored settings are kept.</summary>
    public static void Finish(AppSettings s)
    {
        // With SetupDone true, ShowAtStart turns false from the next check on, and AskWhoAtStart
        // can fire instead.
        s.SetupDone = true;
        s.MailAccountOffered = true;
    }

    /// <summary>The test as the caller sees it: whether it passed, the words to show, and the link when one was
    /// made.</summary>
    public sealed record TestResult(bool Ok, string Message, SecureLinkResult? Link = null);

    /// <summary>
    /// Sends the test file by secure link to the person's own <paramref name="email"/>: the code
    /// goes to their <paramref name="mobile"/> by SMS when the plan has SMS and the number is a
    /// mobile, otherwise it is given here to read. The email goes through the account
    /// <paramref name="accountFor"/> gives for the link, or when it gives none, is opened by
    /// <paramref name="open"/> for them to send. A refusal comes back as a failed result.
    /// </summary>
    public static async Task<TestResult> SendTestAsync(CloudClient cloud, AppSettings s, string email, string mobile,
        Func<SecureLinkResult, IMailAccount?> accountFor, Func<string, BrandedEmail, Task<bool>> open, string folder)
    {
        if (!LinkEmailText.IsAddress(email)) return new(false, "Add your email address on the You step first.");
        var sms = cloud.Licence?.Sms == true && Mobile.Normalise(mobile) is not null;
        SecureLinkResult link;
        try
        {
            link = await new SecureLinkSend(cloud).SendAsync([WriteTestFile(folder, s)],
                new LinkOptions(sms ? "sms" : "phone", sms ? mobile : null, 1, false, email.Trim(), s.StaffName),
                null, CancellationToken.None);
        }
        catch (Exception ex) when (ex is CloudException or IOException or UnauthorizedAccessException)
        {
            return new(false, "The test link couldn't be made: " + ex.Message);
        }
        var code = sms ? "The code comes to your mobile." : "The code to type is " + link.PhoneCode + ".";
        var branded = EmailText.BuildLink(s, link.Link, link.FileCount, link.ExpiresAt, link.Check, TestReference, link.Channel);
        if (accountFor(link) is { } account)
        {
            try { await account.SendAsync(EmailText.ForAccount(s, email.Trim(), branded), CancellationToken.None); }
            catch (MailSendException ex) { return new(false, "The test link was made, but the email didn't go: " + ex.Message, link); }
            return new(true, $"Test sent to {email.Trim()}. Open it and download the test file. {code}", link);
        }
        return await open(email.Trim(), EmailText.Signed(s, branded))
            ? new(true, $"Test email opened: send it to yourself, then open it and download the test file. {code}", link)
            : new(false, "The test link was made, but no email opened. Check your email app, then try again.", link);
    }

    /// <summary>Write a one-page test PDF to <paramref name="folder"/>; returns its path.</summary>
    public static string WriteTestFile(string folder, AppSettings s)
    {
        // Creates the folder when it is missing; an existing folder is left as it is.
        Directory.CreateDirectory(folder);
        // The fixed name means each test replaces the previous test file in the same folder.
        var path = Path.Combine(folder, "ZensaVik test.pdf");
        var p = new PdfWriter();
        p.Title(TestReference);
        p.Paragraph("This is a test from " + LinkEmailText.Practice(s.PracticeName) + ". If you can read it, secure links work. You can delete it.",
            size: 10, space: 4);
        // The file is dated with local time, and WriteAllBytes replaces any earlier file at the
        // path in one call.
        File.WriteAllBytes(path, p.Save(TestReference, DateTime.Now, static (_, _) => ""));
        return path;
    }
}
