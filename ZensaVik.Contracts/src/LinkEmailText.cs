/*
 * Builds the wording of each email the service sends, as a filled BrandedEmail, and checks the
 * inputs those emails carry. Callers pass raw practice names and phones, which Practice and Phone
 * replace with bracketed placeholders when blank, and references, which CleanReference tidies to a
 * single-spaced string or null. Each builder then picks steps, FAQs and facts from the check
 * string, and FromLine drops a placeholder phone from the From fact. WithoutFaq separately trims a
 * rendered plain-text body by finding the NeedHelp heading and the "--" signature line. The Is…
 * validators use source-generated regexes plus extra length and character rules.
 */
using System.Text.RegularExpressions;

namespace ZensaVik.Contracts;

/// <summary>
/// The wording of every email ZensaVik sends on a person's behalf.
/// </summary>
public static partial class LinkEmailText
{
    /// <summary>
    /// Used as the steps heading in Link, as HowToUpload is in Request.
    /// </summary>
    public const string HowToOpen = "How to open them";
    public const string HowToUpload = "How to upload";

    /// <summary>The address it's sent from.</summary>
    public const string From = "noreply@portal.example";

    /// <summary>
    /// Upper bound for IsPracticeName, measured after trimming.
    /// </summary>
    public const int MaxPracticeName = 100;

    /// <summary>
    /// Shared by Link, Request and RecordsConsent, so a change here alters all three emails.
    /// </summary>
    private const string PhotoIdStep = "Choose Check my photo ID, then photograph your driver's licence or passport and take a selfie.";

    /// <summary>The heading of the help section, which <see cref="WithoutFaq" /> looks for.</summary>
    public const string NeedHelp = "Need help?";

    /// <summary>
    /// What the client does, for the kinds that need signing in.
    /// </summary>
    private const string SignInStep = "Choose Sign in with Microsoft or Sign in with Google, using the account for this email address.";

    /// <summary>
    /// The practice's name, or a placeholder where it's missing.
    /// </summary>
    public static string Practice(string name) =>
        string.IsNullOrWhiteSpace(name) ? "[Practice name]" : name.Trim();

    /// <summary>
    /// The placeholder starts with '[', which FromLine relies on to tell a missing phone from a
    /// real one.
    /// </summary>
    public static string Phone(string phone) =>
        string.IsNullOrWhiteSpace(phone) ? "[practice phone]" : phone.Trim();

    /// <summary>
    /// Splitting on an empty char array splits on any whitespace, so "  AB   12 \t" becomes "AB
    /// 12"; null, empty or all-whitespace input gives null rather than an empty string, which
    /// callers test to leave out reference text.
    /// </summary>
    public static string? CleanReference(string? text) =>
        string.Join(" ", (text ?? "").Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries)).Length > 0
            ? string.Join(" ", (text ?? "").Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries))
            : null;

    /// <summary>
    /// A missing reference counts as valid, since the reference is optional; otherwise the cleaned
    /// text must start with a letter or digit and be at most 40 characters from the allowed set, so
    /// "REF-12/3" passes and "#12" fails.
    /// </summary>
    public static bool IsReference(string? text)
    {
        var cleaned = CleanReference(text);
        return cleaned is null || ReferenceRule().IsMatch(cleaned);
    }

    /// <summary>
    /// Its opening words are what WithoutFaq searches for to keep this line, so the two must stay
    /// in step.
    /// </summary>
    private static string Mistake(string phone) =>
        $"Received this by mistake? Please delete it and call us on {phone}.";

    /// <summary>
    /// The body without its help section or its signature, for the pages that show
    /// the help themselves.
    ///
    /// Taken out by finding the heading, rather than by counting paragraphs.
    /// </summary>
    public static string WithoutFaq(string body)
    {
        // Line endings are normalised first so that the IndexOf calls below match whole lines; the
        // result is rejoined with CRLF whatever the input used.
        var lines = body.Replace("\r\n", "\n").Split('\n').ToList();

        // An exact, case-sensitive match, so the heading must stand alone on its line with no
        // surrounding spaces.
        var heading = lines.IndexOf(NeedHelp);
        if (heading >= 0)
        {
            // To the blank line that ends the section.
            var end = heading;
            while (end < lines.Count && lines[end].Trim().Length > 0) end++;
            // Removes the heading through the blank line that ends it; for ["a", "Need help?",
            // "q1", "q2", "", "b"] the heading is at 1 and end stops at 4, so four lines go and
            // ["a", "b"] remains. With no blank line, end reaches Count and everything from the
            // heading on goes.
            lines.RemoveRange(heading, Math.Min(lines.Count, end + 1) - heading);
        }

        // Everything from the signature on goes, except the warning about mistakes.
        var signature = lines.IndexOf("--");
        // Only the first "--" line counts; without one the body is returned with just the help
        // section removed.
        if (signature >= 0)
        {
            // Only lines at or after the signature are searched, so a mistake warning above the
            // signature stays where it is and is not duplicated.
            var warning = lines.Skip(signature).FirstOrDefault(l => l.StartsWith("Received this by mistake?", StringComparison.Ordinal));
            lines.RemoveRange(signature, lines.Count - signature);
            // The warning is re-added alone after the cut, followed by an empty line so the body
            // ends with a line break.
            if (warning is not null) lines.Add(warning);
            lines.Add("");
        }

        return string.Join("\r\n", lines);
    }

    /// <summary>
    /// Who wrote this: the practice's name and, below, its phone number.
    /// </summary>
    public static string Signature(string practiceName, string practicePhone) =>
        "Kind regards," + "\r\n" + Practice(practiceName) + "\r\n" + (string.IsNullOrWhiteSpace(practicePhone) ? "" : $"Phone {practicePhone.Trim()}");

    public static bool IsAddress(string? text)
    {
        var address = text?.Trim() ?? "";
        return address.Length is >= 6 and <= 254 && Address().IsMatch(address)
            ? address[..address.IndexOf('@')].Length <= 64 && !address[..address.IndexOf('@')].StartsWith('.') && !address[..address.IndexOf('@')].EndsWith('.') && !address.Contains("..")
            : false;
    }

    /// <summary>
    /// A practice's name, kept plain: no character a browser or an email client could
    /// be given to do anything other than print one.
    /// </summary>
    public static bool IsPracticeName(string? name)
    {
        // Null stays null here and then fails the pattern check below, so IsPracticeName(null) is
        // false.
        var trimmed = name?.Trim();
        return trimmed is { Length: > 1 }
            && trimmed.Length <= MaxPracticeName
            && !trimmed.Any(char.IsControl)
            && !trimmed.Contains("://")
            && !trimmed.Contains("www.", StringComparison.OrdinalIgnoreCase)
            && !trimmed.Contains('@')
            && !trimmed.Contains('<');
    }

    /// <summary>
    /// Only the trimmed text is checked, so surrounding spaces are allowed but not stored by this
    /// method.
    /// </summary>
    public static bool IsPhone(string? phone)
    {
        var trimmed = phone?.Trim();
        // The regex allows one optional leading '+' then 6 to 24 digits, spaces, parentheses or
        // hyphens, so "(02) 1234 5678" passes and "12345" is too short.
        return trimmed is not null && PhoneRule().IsMatch(trimmed);
    }

    /// <summary>
    /// First character alphanumeric, then up to 39 more of letters, digits, space, '/', '-', '.',
    /// '_' or '#', for 40 at most.
    /// </summary>
    private static Regex ReferenceRule() => new(@"^[A-Za-z0-9][A-Za-z0-9 /\-._#]{0,39}$");

    /// <summary>
    /// Each domain label is 1 to 63 characters and cannot start or end with a hyphen, and the last
    /// label is 2 to 24 letters.
    /// </summary>
    private static Regex Address() => new(@"^[A-Za-z0-9.!#$%&'*+/=?^_`{|}~-]+@(?:[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?\.)+[A-Za-z]{2,24}$");

    /// <summary>
    /// The count of 6 to 24 excludes the leading '+'.
    /// </summary>
    private static Regex PhoneRule() => new(@"^\+?[0-9 ()\-]{6,24}$");

    /// <summary>
    /// Invariant culture keeps English day and month names; "h" is the 12-hour hour, and am or pm
    /// is chosen from the 24-hour Hour, so 14:05 gives "2:05 pm" and 00:30 gives "12:30 am".
    /// </summary>
    private static string When(DateTime at) =>
        at.ToString("dddd d MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture) + ", " + at.ToString("h:mm", System.Globalization.CultureInfo.InvariantCulture) + (at.Hour < 12 ? " am" : " pm");

    /// <summary>
    /// The date alone, for deadlines where the time of day isn't shown.
    /// </summary>
    private static string Day(DateTime at) =>
        at.ToString("d MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Described in the client's own terms - what they'll actually do.
    /// </summary>
    private static string HowToGetIn(string? check, string? channel) => check switch
    {
        "signin" => channel == "phone"
            ? "Sign in with Microsoft or Google (or call us for a code)"
            : "Sign in with Microsoft or Google (or an SMS code)",
        "signin_sms" => "Sign in with Microsoft or Google, then an SMS code",
        "phone" => "Call us for a code",
        "photo_id" => "A photo ID check",
        "none" => "Just the link",
        _ => "An SMS code to your mobile",
    };

    /// <summary>
    /// A phone starting with '[' is the placeholder from Phone, so only the practice name is shown
    /// rather than "Name, [practice phone]".
    /// </summary>
    private static string FromLine(string practice, string phone) =>
        phone.StartsWith('[') ? practice : $"{practice}, {phone}";

    /// <summary>
    /// Tells a mailbox that another practice has sent it files.
    /// </summary>
    public static BrandedEmail MailboxNewFiles(string fromPractice, int fileCount, string? reference, string mailboxUrl)
    {
        // Blank references become null so both the subject suffix and the Reference fact are left
        // out.
        reference = CleanReference(reference);
        // fromPractice is used as given, without the Practice placeholder; the plural adds "s" for
        // any count other than 1, so 0 gives "0 files".
        return new()
        {
            Subject = reference is not null
                ? $"New files from {fromPractice} (ref {reference})"
                : $"New files from {fromPractice}",
            Headline = "New files in your mailbox",
            Lead = $"{fromPractice} sent you {fileCount} file{(fileCount == 1 ? "" : "s")} with ZensaVik.",
            Icon = "icon-document",
            Facts =
            [
                new("From", fromPractice),

                ..reference is not null ? [new EmailFact("Reference", reference)] : Array.Empty<EmailFact>(),
            ],
            ButtonLabel = "Open in your mailbox",
            ButtonUrl = mailboxUrl,
            Notes = ["The files aren't in this email. Your mailbox shows who they're about."],
            Health = true,
        };
    }

    /// <summary>
    /// Builds the document-link email: numbered steps and an optional note chosen by check, FAQs in
    /// the order they'd come up, then a facts box. A null or unrecognised check is treated as an
    /// SMS code in the steps and in HowToGetIn; channel matters only when check is "signin".
    /// </summary>
    public static BrandedEmail Link(string practiceName, string practicePhone, string link, int fileCount, DateTime localExpiry, string? check, string? reference = null, string? channel = null, string? signature = null, bool health = false)
    {
        reference = CleanReference(reference);
        var practice = Practice(practiceName);
        var phone = Phone(practicePhone);
        // "1 document" or, for any other count including 0, "N documents"; reused in the facts and
        // the headline.
        var count = fileCount == 1 ? "1 document" : fileCount + " documents";

        // What to tap, then how to get in - which differs per kind, so the facts
        // box stops being the only place that says it.
        var steps = new List<string> { "Choose Open documents." };
        // Set only in the "signin" case; every other kind leaves it null.
        string? stepsNote = null;
        // The default arm covers null and any unrecognised check as well as "sms".
        switch (check)
        {
            case "signin":
                steps.Add(SignInStep);
                stepsNote = channel == "phone"
                    ? $"Can't sign in? Choose Call for a code, and call us on {phone}."
                    : $"Can't sign in? Choose Send me an SMS code instead.";
                break;

            case "signin_sms":
                steps.Add(SignInStep);
                steps.Add("Then choose Send me an SMS code, and enter the 6-digit code.");
                break;

            case "phone":
                steps.Add($"Choose Call for a code, and call us on {phone}. We'll check who you are, then give you a code.");
                break;

            case "photo_id":
                steps.Add(PhotoIdStep);
                steps.Add("We'll check the details, then your documents open.");
                break;

            case "none":
                // No second step beyond the link itself.
                break;

            default:
                steps.Add("Choose Send me an SMS code, and enter the 6-digit code we send to your mobile.");
                break;
        }
        // Added last for every kind, so even "none" gives two steps.
        steps.Add("Choose Save all, or Save for each document.");

        // FAQs that apply, in the order they'd come up.
        var faqs = new List<EmailTip>();

        // Why sign in, ahead of the ones about a particular step.
        if (IdentityChecks.UsesSignIn(check)) faqs.AddRange(SignInFaq);

        // The SMS FAQ is added for "sms" and "signin_sms", and for "signin" unless the fallback is
        // a phone call, matching the stepsNote chosen above.
        if (check is "sms" or "signin_sms" || (check is "signin" && channel != "phone"))
        {
            faqs.Add(new("Didn't get the SMS?", $"Call us on {phone} and we'll check your mobile number."));
        }
        // The call-back FAQ is added for the phone-only kind and for sign-in with a phone
        // fallback, so sign-in gets either this or the SMS FAQ, never both.
        if (check is "phone" || (check is "signin" && channel == "phone"))
        {
            faqs.Add(new("Why do you call me back?", "So we know it's you before we give you a code. We call a number from our records."));
        }
        if (check is "photo_id")
        {
            faqs.Add(PhotoIdTip);
        }
        // These two FAQs close every link email, after the kind-specific ones.
        faqs.Add(GenuineTip(practice));
        faqs.Add(new("Do I need to delete anything?", "No. The files are deleted when the link ends, or straight away with Delete files now."));

        var facts = new List<EmailFact> { new("From", FromLine(practice, phone)) };
        if (reference is not null) facts.Add(new("Your reference", reference));
        facts.Add(new("Documents", count));
        facts.Add(new("Link expires", When(localExpiry)));
        // Uses the fileCount itself, not the count text, so "To open it" appears only for exactly
        // one file.
        facts.Add(new(fileCount == 1 ? "To open it" : "To open them", HowToGetIn(check, channel)));

        // The subject adds " - your ref X" only when a cleaned reference exists.
        return new()
        {
            Subject = "Documents from " + practice + (reference is not null ? " - your ref " + reference : ""),
            Practice = practice,
            Headline = $"has sent you {count}",
            Lead = fileCount == 1 ? "Open it with the secure link below." : "Open them with the secure link below.",
            Preheader = $"Open by {When(localExpiry)}.",
            Icon = "icon-document",
            Facts = facts,
            ButtonLabel = "Open documents",
            ButtonUrl = link,
            StepsHeading = HowToOpen,
            Steps = steps,
            StepsNote = stepsNote,
            Tips = faqs,
            Notes =
            [
                "Please don't forward this email.",
                $"Questions, or can't open them? Call us on {phone}.",
            ],
            Signature = signature,
            FooterNote = Mistake(phone),
            SupportLink = false,
            Health = health,
        };
    }

    /// <summary>
    /// Builds the upload-request email. Unlike Link, a null check adds no identity step or "To
    /// upload" fact.
    /// </summary>
    public static BrandedEmail Request(string practiceName, string practicePhone, string documentType, string link, DateTime localExpiry, string? check = null, string? signature = null, bool health = false)
    {
        var practice = Practice(practiceName);
        var phone = Phone(practicePhone);

        var steps = new List<string> { "Choose Upload documents." };
        if (IdentityChecks.UsesSignIn(check)) steps.Add(SignInStep);
        // Added after the sign-in step, so "signin_sms" reads as sign in then SMS.
        if (check == "signin_sms") steps.Add("Then choose Send me an SMS code, and enter the 6-digit code.");
        if (check == "sms") steps.Add("Choose Send me an SMS code, and enter the 6-digit code.");
        if (check == "photo_id")
        {
            steps.Add(PhotoIdStep);
            steps.Add("Once we've checked the details, you can upload.");
        }
        // Always the final step whatever check is.
        steps.Add("Choose your files or take a photo, then choose Done.");

        var faqs = new List<EmailTip>();
        if (IdentityChecks.UsesSignIn(check)) faqs.AddRange(SignInFaq);
        if (check is "sms" or "signin_sms") faqs.Add(new("Didn't get the SMS?", $"Call us on {phone} and we'll check your mobile number."));
        if (check == "photo_id") faqs.Add(PhotoIdTip);
        // Added for every kind, before the closing genuine-email tip.
        faqs.Add(new("Who can see my files?", $"Only {practice}. They're encrypted on your device before they're sent."));
        faqs.Add(GenuineTip(practice));

        var facts = new List<EmailFact>
        {
            new("From", FromLine(practice, phone)),
            new("Asked for", documentType),
            new("Upload by", Day(localExpiry)),
        };
        // HowToGetIn is given no channel, so "signin" always reads with the SMS fallback wording
        // here.
        if (check is not null and not "none")
        {
            facts.Add(new("To upload", HowToGetIn(check, null)));
        }

        return new BrandedEmail
        {
            Subject = $"{practice} has asked you to upload documents",
            Practice = practice,
            Headline = "has asked you to upload documents",
            Lead = "Upload them with the secure link below.",
            Preheader = $"{documentType}, by {Day(localExpiry)}.",
            Icon = "icon-upload",
            Facts = facts,
            ButtonLabel = "Upload documents",
            ButtonUrl = link,
            StepsHeading = HowToUpload,
            Steps = steps,
            Tips = faqs,
            Notes = [$"Questions? Call us on {phone}."],
            Signature = signature,
            FooterNote = Mistake(phone),
            SupportLink = false,
            Health = health,
        };
    }

    /// <summary>
    /// A consent the client signs so their medical records can be transferred.
    /// </summary>
    public static BrandedEmail RecordsConsent(string practiceName, string practicePhone, string link, DateTime localExpiry, string? signature = null, bool health = true)
    {
        // The consent flow is fixed to a photo ID check, so unlike Link and Request nothing here
        // depends on a check value.
        var practice = Practice(practiceName);
        var phone = Phone(practicePhone);
        return new BrandedEmail
        {
            Subject = $"{practice} needs your consent to transfer your medical records",
            Practice = practice,
            Headline = "needs your consent to transfer your medical records",
            Lead = "So we can ask your previous practice for your records. It takes a few minutes.",
            Preheader = $"Sign by {Day(localExpiry)}.",
            Icon = "icon-records",
            Facts =
            [
                new("From", FromLine(practice, phone)),
                new("Sign by", Day(localExpiry)),
                new("To sign", "Check your photo ID first"),
            ],
            ButtonLabel = "Sign the consent",
            ButtonUrl = link,
            StepsHeading = "How to sign",
            Steps =
            [
                "Choose Sign the consent.",
                PhotoIdStep,
                "Once we've checked the details, fill in the form and sign it.",
            ],
            Tips = [PhotoIdTip, GenuineTip(practice)],
            Notes = [$"Questions? Call us on {phone}."],
            Signature = signature,
            FooterNote = Mistake(phone),
            SupportLink = false,
            Health = health,
        };
    }

    /// <summary>
    /// Asks another practice for a patient's medical records, with the patient's
    /// signed consent.
    /// </summary>
    public static BrandedEmail RecordsRequest(string practiceName, string practicePhone, string link, DateTime localExpiry, string? reference = null, bool summary = false, bool urgent = false, string? clinicalSoftware = null, string? signature = null, bool health = true)
    {
        // Cleaned once so the facts and the subject both see the same single-spaced reference or
        // null.
        reference = CleanReference(reference);
        var practice = Practice(practiceName);
        var phone = Phone(practicePhone);

        // The spread inserts "Our reference" only when present, keeping it between Consent and the
        // link date.
        List<EmailFact> facts =
        [
            new("From", FromLine(practice, phone)),
            new("Records", summary ? "A health summary, not the full record" : "The patient's full record"),
            new("Consent", "Signed by the patient, on the link"),
            .. reference is not null ? [new EmailFact("Our reference", reference)] : Array.Empty<EmailFact>(),

            new("Link works until", Day(localExpiry)),

            new("To open it", "Sign in with Microsoft or Google, using this email address"),
        ];

        // With urgent set and reference "AB 12" the subject becomes "Urgent: Request for a
        // patient's medical records - our ref AB 12"; the amber pill appears only when urgent.
        return new()
        {
            Subject = $"{(urgent ? "Urgent: " : "")}Request for a patient's medical records{(reference is not null ? $" - our ref {reference}" : "")}",
            Practice = practice,
            Headline = "has asked for a patient's medical records",
            Lead = "With the patient's signed consent.",

            Pill = urgent ? new("Urgent, within 7 days", EmailTone.Amber) : null,
            Icon = "icon-records",
            Facts = facts,
            ButtonLabel = "Open the request",
            ButtonUrl = link,
            StepsHeading = "How to send them",
            Steps =
            [
                "Choose Open the request.",
                SignInStep,
                "Download the signed consent and check it.",
                RecordsExportGuidance.For(null, clinicalSoftware, practice).Text,
                "Upload the files, then choose Done.",
            ],
            Tips =
            [
                .. SignInFaq,
                new("Can't sign in?", $"Choose I can't sign in, then call us on {phone}. We'll call you back and give you a code."),
                new("Who can see the records?", $"Only {practice}. They're encrypted on your computer before they're sent."),

                GenuineTip(practice),
            ],
            Notes = [$"Questions? Call us on {phone}."],
            Signature = signature,
            FooterNote = Mistake(phone),
            SupportLink = false,
            Health = health,
        };
    }

    /// <summary>
    /// The practice name comes already passed through Practice, so a blank name reads "[Practice
    /// name]".
    /// </summary>
    private static EmailTip GenuineTip(string practice) => new("Is this email genuine?", "ZensaVik links always start with https://get.portal.example/. Unsure? Call " + practice + " on a number you already have.");

    /// <summary>
    /// Why sign in, and what it shares - for every email that asks for a sign-in.
    /// </summary>
    public static readonly EmailTip[] SignInFaq =
    [
        new("Why sign in?", "It shows this email address is yours. You sign in on Microsoft's or Google's own page, so we never see your password."),
        new("What does ZensaVik see?", "Microsoft or Google shares your name and email address. We use only the email address, to check it's you."),
        new("Got an email from Microsoft or Google?", "That's expected after a first sign-in. You can remove ZensaVik's access in your account settings afterwards."),
    ];

    /// <summary>
    /// Shared by every email that uses the photo ID check, in both its FAQ lists and the consent
    /// email.
    /// </summary>
    private static readonly EmailTip PhotoIdTip = new("Why a photo ID check?", "So only you can open it. Stripe checks your ID for us, and we see only your name and date of birth.");
}
