/*
 * Decides which identity checks a send or request form offers, which one it preselects, what the
 * form says about each, and whether the sender's entries let the chosen check go ahead. Choices
 * travel as plain ids ("sms", "signin", "phone", "photo_id", "none"). Resolve turns "signin" with
 * a valid mobile into "signin_sms" only at the end. A null provider list means Microsoft sign-in
 * only, while an empty list turns sign-in off entirely. Photo ID is either a choice of its own or
 * an add-on over another check, and the usage counts from UsageResponse decide whether SMS and
 * photo ID can still be picked this month.
 */
using ZensaVik.Contracts;

namespace ZensaVik.Core;

/// <summary>How the recipient proves it's them before the files open, as a set of options the send form presents together.</summary>
public static class RecipientCheck
{
    public const string Heading = "Recipient identity check";

    /// <summary>
    /// Matches the text PhotoIdOption carries below, so edit both together.
    /// </summary>
    public const string PhotoIdGrade = "Most secure";

    public const string PhotoIdTip =
        "After the check above, they photograph their driver licence, passport or ID card and take a selfie on Stripe's page. If the name and date of birth match what you entered, the files open. If not, ZensaVik tells you. Requests wait for you to approve. Uses one of your plan's photo ID checks.";

    public const string PhotoIdDobMissing = "Enter their date of birth, to match their photo ID.";

    public const string PhotoIdQuestion = "Add a photo ID check?";

    public const string PhotoIdQuestionLine = "Driver licence and a selfie.";

    public const string PhotoIdOnlyLine = "No code or sign-in first.";

    /// <summary>The plan's SMS allowance for the month is spent.</summary>
    public const string SmsUsedUp = "This month's SMS are used up";

    /// <summary>The plan's photo ID allowance for the month is spent.</summary>
    public const string IdChecksUsedUp = "This month's photo ID checks are used up";

    public const string LeadIn = "How will they prove it's them before the files open?";

    public const string LinkSmsTitle = "Send the link by SMS";

    public const string LinkSmsNote = "Optional: to send them the link by SMS.";

    /// <summary>
    /// EmailProblem tests the hint against this value to pick its rewording, so change the wording
    /// here rather than copying it elsewhere.
    /// </summary>
    public const string NoEmailAddPhotoId = "No email? Add a photo ID check to send the link by SMS.";

    /// <summary>
    /// NoEmailHint gives this only when photo ID is already on but the link-by-SMS switch is still
    /// off.
    /// </summary>
    public const string NoEmailTurnOnSms = "No email? Turn on Send the link by SMS.";

    public const string ExtraSecurity = "Extra security";

    /// <summary>Photo ID can be added on top of another check, but not on top of no check or photo ID itself.</summary>
    public static bool PhotoIdAllowed(bool offered, string? choice)
        => offered && choice != null && choice != "none" && choice != "photo_id";

    /// <summary>
    /// The flag only changes the wording: a contact is asked for the names here, anyone else is
    /// told to go back for them.
    /// </summary>
    public static string PhotoIdNameMissing(bool contact)
        => contact
            ? "Enter the contact's first name and surname, to match their photo ID."
            : "Go back and enter their first name and surname, to match their photo ID.";

    /// <summary>Whether the page asks about photo ID: only with a valid email address or mobile.</summary>
    public static bool AskPhotoId(string? email, string? mobile) => SendFlow.IsEmail(email?.Trim()) || Mobile.Normalise(mobile) != null;

    /// <summary>Whether the month's SMS and photo ID allowances are spent (no allowance means no limit).</summary>
    public static (bool Sms, bool IdChecks) UsedUp(UsageResponse? u) => u == null
        ? (false, false)
        : (u.Sms.Included is { } sms && u.Sms.Used >= sms,
           u.IdChecks is { Included: { } ids } id && id.Used >= ids);

    /// <summary>False when the chosen check's allowance is spent. Sign-in stays available.</summary>
    public static bool Available(string? choice, (bool Sms, bool IdChecks) usedUp)
        => !(choice == "sms" && usedUp.Sms)
        && !(choice == "photo_id" && usedUp.IdChecks);

    /// <summary>Sign-in is on unless the provider list is empty.</summary>
    public static bool SignInOn(IReadOnlyList<string>? providers) => providers is null || providers.Count > 0;

    /// <summary>Google sign-in is on only when the provider list names it.</summary>
    public static bool GoogleOn(IReadOnlyList<string>? providers)
        => providers != null && providers.Contains("google");

    /// <summary>Microsoft sign-in is on without a provider list, or when the list names it.</summary>
    private static bool MicrosoftOn(IReadOnlyList<string>? providers)
        => providers is null || providers.Contains("microsoft");

    /// <summary>What a sender calls the sign-in check: Microsoft, Google or both.</summary>
    public static string SignInName(IReadOnlyList<string>? providers)
    {
        // Trace: null gives Microsoft on and Google off, so "Microsoft"; ["google"] gives
        // "Google"; ["google", "microsoft"] gives "Microsoft or Google". An empty list also falls
        // through to "Microsoft", but Options doesn't offer sign-in then.
        var microsoft = MicrosoftOn(providers);
        var google = GoogleOn(providers);
        return microsoft && google ? "Microsoft or Google" : google ? "Google" : "Microsoft";
    }

    /// <summary>The checks the radio group offers. Sign-in is offered when the page's provider list allows any sign-in; its wording names whichever are on.</summary>
    public static IReadOnlyList<CheckOption> Options(IReadOnlyList<string>? providers, bool request, bool photoId = false)
    {
        // SMS is always offered and always first. Phone is only for sending and no check only for
        // requests, so the list never grows past the four slots reserved here.
        var o = new List<CheckOption>(4)
        {
            new("sms", "Code by SMS", "They get a 6-digit code on the mobile below.",
                "When they open the link they press Send me an SMS code. We send a 6-digit code to the mobile below, and they enter it. The code lasts 10 minutes.", "Easiest"),
        };
        if (SignInOn(providers))
        {
            var who = SignInName(providers);
            var microsoft = MicrosoftOn(providers);
            var google = GoogleOn(providers);
            // Follows the same null-means-Microsoft rule as SignInName, so the option's title and
            // its long text name the same providers.
            var accounts = microsoft && google
                ? "the work or personal Microsoft account, or the Google account (Gmail or Google Workspace),"
                : google ? "the Google account (Gmail or Google Workspace)"
                : "the work or personal Microsoft account";
            // The fallback sentence differs because a code by phone exists only when sending; a
            // request has no code to read out, so the recipient just calls.
            o.Add(new CheckOption("signin", $"Sign in with {who}", "Proves they own this email address.",
                "They open the link and sign in to " + accounts + " for this email address. Only the owner of that mailbox can, so the files reach the person whose address you have. No code needed. Add their mobile for extra security: they'll then also enter an SMS code." + (request
                    ? " If they can't sign in, they'll need to call you."
                    : " If they can't sign in and there's no mobile, they call you and you read them a code."), null));
        }
        // A code by phone is offered only when sending.
        if (!request)
        {
            o.Add(new CheckOption("phone", "Code by phone", "You read them the code.",
                "ZensaVik shows you a code once the link is ready. When they open the link, they call you and you read the code to them. Make sure it's them before you do.", null));
        }
        // Placed after the code checks and before no check, which keeps the least secure option
        // last.
        if (photoId) { o.Add(PhotoIdOption); }
        if (request)
        {
            o.Add(new CheckOption("none", "No check", "Anyone with the link can upload.",
                "They can upload straight away, without proving who they are. Only you can open the files. Use it only when it doesn't matter who uploads.", "Least secure"));
        }
        return o;
    }

    /// <summary>What the page preselects. Sending defaults to signing in when sign-in is on, otherwise SMS. A request signs in with an email address, asks by SMS with only a mobile, and has no check with neither.</summary>
    public static string Default(IReadOnlyList<string>? providers, bool request, bool hasEmail = true, bool hasMobile = false)
    {
        // Sending ignores hasEmail and hasMobile: it picks sign-in whenever the provider list
        // allows it, otherwise SMS.
        if (!request) { return SignInOn(providers) ? "signin" : "sms"; }
        // Trace for a request: an email with providers null gives "signin"; no email but a mobile
        // gives "sms"; an email with an empty provider list and no mobile gives "none".
        return hasEmail && SignInOn(providers) ? "signin"
             : !hasMobile ? "none"
             : "sms";
    }

    /// <summary>The same choice for a known kind of recipient. A mobile makes SMS the default; otherwise sign-in is chosen only for an address that isn't a shared mailbox.</summary>
    public static string Default(IReadOnlyList<string>? providers, bool request, RecipientKind? kind, string? email, bool hasMobile)
    {
        // Without a kind, sending always counts as having an email, so it reaches the first
        // overload's sending branch. A request counts an email only when one is typed.
        if (kind is null) { return Default(providers, request, !request || !string.IsNullOrWhiteSpace(email), hasMobile); }
        // A mobile wins over kind and direction, so SMS is preselected whenever the caller says
        // there's a mobile.
        if (hasMobile) { return "sms"; }
        if (kind.Person)
        {
            // A person being sent files gets SMS even without a mobile, and Problem then reports
            // the missing number.
            if (!request) { return "sms"; }
            // A person asked for files gets sign-in when there's an email and sign-in is on,
            // otherwise no check. hasMobile is false here because the mobile case already
            // returned.
            return Default(providers, true, !string.IsNullOrWhiteSpace(email), false);
        }
        // Sending to a lawyer, barrister or firm picks sign-in only when sign-in is on and
        // SharedMailbox.Looks doesn't flag the address; every other non-person kind gets a code by
        // phone.
        if (!request) { return OwnMailbox(kind) && SignInOn(providers) && !SharedMailbox.Looks(email) ? "signin" : "phone"; }
        // A request to a non-person needs a valid email for sign-in. Without one, or with an
        // address flagged as shared, it falls back to no check, and OwnMailbox plays no part.
        return SendFlow.IsEmail(email) && SignInOn(providers) && !SharedMailbox.Looks(email) ? "signin" : "none";
    }

    /// <summary>Recipient kinds whose email address is taken as their own mailbox: lawyers, barristers and their firms.</summary>
    public static bool OwnMailbox(RecipientKind kind) => kind.Code switch { "lawyer" or "firm" or "barrister" => true, _ => false };

    /// <summary>Warns when sign-in is chosen for an address that looks like a shared mailbox.</summary>
    public static bool SharedMailboxNote(string? choice, string? email) => choice == "signin" && SharedMailbox.Looks(email);

    /// <summary>Sign-in plus a valid mobile becomes sign-in with an SMS code. Every other choice stays as it is.</summary>
    public static string Resolve(string choice, string? mobile) => choice == "signin" && Mobile.Normalise(mobile) != null ? "signin_sms" : choice;

    /// <summary>The mobile box applies to every check but a code by phone, and to photo ID only on a request.</summary>
    public static bool UsesMobile(string choice, bool request = false) => choice != "phone" && (choice != "photo_id" || request);

    /// <summary>The link can go out by SMS under photo ID when there's a valid mobile and SMS are left this month.</summary>
    public static bool LinkSmsOffered(bool photoId, string? mobile, bool smsUsedUp) => photoId && !smsUsedUp && Mobile.Normalise(mobile) != null;

    /// <summary>The hint shown when sending with a mobile but no email address: turn on the link by SMS under photo ID, or add a photo ID check while one is left.</summary>
    public static string? NoEmailHint(bool request, string? email, string? mobile, bool photoIdOffered, (bool Sms, bool IdChecks) usedUp, bool photoIdOn, bool linkBySms)
        => request || !string.IsNullOrWhiteSpace(email) || usedUp.Sms || Mobile.Normalise(mobile) == null ? null
            : photoIdOn ? (linkBySms ? null : NoEmailTurnOnSms)
            : photoIdOffered && !usedUp.IdChecks ? NoEmailAddPhotoId
            : null;

    /// <summary>The missing-email problem reworded to match the hint shown beside it.</summary>
    public static string? EmailProblem(string? problem, string? hint)
        => problem != SendFlow.EmailNeeded ? problem
            : hint == NoEmailAddPhotoId ? "Enter their email address, or add a photo ID check to send the link by SMS."
            : hint == NoEmailTurnOnSms ? "Enter their email address, or turn on Send the link by SMS."
            : problem;

    /// <summary>Which mobile the link goes to, or nothing while there isn't a valid one.</summary>
    public static string LinkSmsLine(string? mobile) => Mobile.Normalise(mobile) is { } m ? $"To {Mobile.Display(m)}." : "";

    /// <summary>The mobile box is open when the check uses it, or when sending with photo ID so the link can go by SMS.</summary>
    public static bool MobileOpen(string choice, bool request, bool photoId) => UsesMobile(choice, request) || (!request && photoId);

    /// <summary>The mobile box's note. When sending with photo ID under a code by phone or photo ID alone, the number is only for the link by SMS.</summary>
    public static string MobileNote(string choice, bool request, bool photoId) => !request && photoId && choice is "phone" or "photo_id"
        ? LinkSmsNote
        : MobileNote(choice, request);

    /// <summary>
    /// The discard arm covers "signin" and any other id, telling the sender that a mobile adds an
    /// SMS code on top.
    /// </summary>
    public static string MobileNote(string choice, bool request) => choice switch
    {
        "sms" => "Needed: we send the SMS code to this number.",
        "phone" => "Not needed for a code by phone.",
        "photo_id" => request ? LinkSmsNote : "Not needed for a photo ID check.",
        "none" => request ? LinkSmsNote : "",
        _ => "Add their mobile for extra security: they'll also need an SMS code sent to this number.",
    };

    /// <summary>What's wrong with the chosen check and its details, or null when it can be used.</summary>
    public static string? Problem(string? choice, string? mobile, string? email, IReadOnlyList<string>? providers, bool request = false)
    {
        // Photo ID counts as offered only when it is the choice, so "photo_id" passes. Other ids
        // must suit the direction, so "none" while sending or "phone" on a request fails with this
        // message.
        if (choice == null || !Options(providers, request, choice == "photo_id").Any(o => o.Id == choice))
        {
            return "Choose how they'll prove it's them.";
        }
        // Only says whether something was typed; whether it's a valid mobile is checked separately
        // with Mobile.Normalise.
        var hasMobile = !string.IsNullOrWhiteSpace(mobile);
        if (choice == "sms" && Mobile.Normalise(mobile) == null)
        {
            // Blank and bad input get different messages, so a sender who typed a number learns
            // it's wrong rather than missing.
            return hasMobile
                ? "That isn't an Australian mobile number. Check it, e.g. 0412 345 678."
                : "Enter their mobile for the SMS code, e.g. 0412 345 678.";
        }
        // UsesMobile runs with its sending default, so "phone" and "photo_id" skip this test. For
        // the other checks a typed mobile must be valid, even though it's optional.
        if (UsesMobile(choice) && hasMobile && Mobile.Normalise(mobile) == null)
        {
            return "That isn't an Australian mobile number. Fix it, or leave it empty.";
        }
        // Comes after the mobile tests, so a bad mobile is reported before a missing email. SMS,
        // phone and no check never need an email here.
        if (choice == "signin" && !SendFlow.IsEmail(email))
        {
            return "Sign-in needs their email address.";
        }
        return null;
    }

    /// <summary>What the sender sees under the page's choice: what the recipient has to do, with photo ID added on top when it's on.</summary>
    public static string Summary(string? choice, string? mobile, IReadOnlyList<string>? providers, bool request, bool photoId = false)
        => CheckSummary(choice, mobile, providers, request)
            + (photoId && PhotoIdAllowed(true, choice)
                ? request ? " Then photo ID, which you approve." : " Then photo ID: the files open when it matches."
                : "");

    private static string CheckSummary(string? choice, string? mobile, IReadOnlyList<string>? providers, bool request)
    {
        // Normalised once and reused for both the arm choice and the display, so an invalid mobile
        // reads as "the mobile you enter".
        var m = Mobile.Normalise(mobile);
        var num = m == null ? "the mobile you enter" : Mobile.Display(m);
        // Arms are tried in order, so "signin" with a valid mobile gets the combined
        // sign-in-plus-SMS text before the plain sign-in arm. An unknown id gives an empty
        // summary.
        return choice switch
        {
            "signin" when m != null =>
                $"Sign-in plus an SMS code: they'll sign in to {SignInName(providers)} with this email address, then enter a code we send by SMS to {num}.",
            "signin" =>
                $"They sign in to {SignInName(providers)} with this email address, proving it's theirs."
                + (request ? " If they can't, they'll need to call you." : " If they can't, they call you for a code."),
            "sms" =>
                $"They'll enter a 6-digit code we send by SMS to {num}.",
            "phone" =>
                "You'll read them a code by phone. ZensaVik shows it once the link is ready.",
            "none" =>
                "No check: anyone with the link can upload.",
            "photo_id" => request
                ? "They'll check their photo ID with Stripe. You approve the name and date of birth before they can upload."
                : "They'll check their photo ID with Stripe. The files open when it matches the name and date of birth you entered.",
            _ => "",
        };
    }

    /// <summary>The photo ID option, added to the radio group when photo ID is offered.</summary>
    public static readonly CheckOption PhotoIdOption = new("photo_id", "Photo ID", "Licence or passport and a selfie.",
        "When they open the link they photograph their driver licence, passport or ID card and take a selfie on Stripe's page. If the name and date of birth match what you entered, the files open; if not, ZensaVik tells you. Requests wait for you to approve. There's no code, and you can't give them one instead. Uses one of your plan's photo ID checks.",
        "Most secure");
}
