/*
 * Defines who a request can be addressed to, as one fixed list per edition. Each entry holds a
 * stored code, a display label, whether it is the person asked about, what its reference number is
 * called, and an icon. For picks a list from a normalised edition name, and Find, Label and
 * ForContact all look codes up through it. Label falls back to every edition's lists when its own
 * has no match. The lists are built once during type initialisation and never change, so a code
 * always yields the same record within an edition.
 */
namespace ZensaVik.Contracts;

/// <summary>
/// Who the recipient is, in plain words.
/// </summary>
/// <param name="Code">The value we store and send to the service. Stable. Renaming it orphans
/// every matter already carrying it.</param>
/// <param name="Label">The card's heading and the term used in the sentence and the summary.
/// This is what appears on the letter.</param>
/// <param name="Person">When true the recipient IS the subject of the request, so the card
/// carries no name and no free text and the label already says who it is. When false the
/// recipient is some other body and the user names it, and that name is on the letter, verbatim.</param>
/// <param name="NumberLabel">What the reference number is called for this card. Null when the
/// card has no reference number.</param>
/// <param name="Glyph">The card's icon.</param>
public sealed record RecipientKind(string Code, string Label, bool Person, string? NumberLabel, string Glyph)
{
    /// <summary>
    /// What the card is called: the patient card reads "Patient / person", every other card
    /// its label.
    /// </summary>
    public string TileLabel => Code == "patient" ? "Patient / person" : Label;
}

/// <summary>
/// The recipient kinds, per edition. Each edition lists the person asked about first and
/// "Other" last.
/// </summary>
public static class RecipientKinds
{
    public const string Patient = "patient";

    /// <summary>
    /// These are the codes for the person asked about. Client is shared by the legal and accounting
    /// lists, and each of the others belongs to a single edition.
    /// </summary>
    public const string Client = "client";
    public const string Claimant = "claimant";
    public const string Subject = "subject";
    public const string Customer = "customer";

    /// <summary>
    /// Someone-else codes recur across editions, sometimes under a different label. For example,
    /// agency reads "Government agency" in accounting and business but "Police or agency" in
    /// investigation.
    /// </summary>
    public const string Practice = "practice";
    public const string Lawyer = "lawyer";
    public const string Insurer = "insurer";
    public const string Firm = "firm";
    public const string Barrister = "barrister";
    public const string Court = "court";
    public const string Bank = "bank";
    public const string Accountant = "accountant";
    public const string Agency = "agency";
    public const string Instructing = "instructing";
    public const string Business = "business";

    // Shared everywhere, in the same place, so "someone else" is always last and always means
    // the same thing.
    public const string Other = "other";

    // Icons, named once.
    const string Person = "\uE77B"; // Contact
    const string Health = "\uE95E"; // HealthCross
    const string Law = "\uE8F1"; // Gavel
    const string Shield = "\uEA18"; // Shield
    const string Org = "\uE821"; // CityNext (company or firm)
    const string Money = "\uE825"; // Ringer
    const string People = "\uE716"; // People
    const string More = "\uE712"; // More, for "Other"

    /// <summary>
    /// Every person card is built here with no reference number and the Person icon. Person: names
    /// the record parameter, while Glyph: Person refers to the constant above.
    /// </summary>
    static RecipientKind P(string code, string label) =>
        new(code, label, Person: true, NumberLabel: null, Glyph: Person);

    /// <summary>The kinds for an edition, in the order the choose sheet lists them.</summary>
    public static IReadOnlyList<RecipientKind> For(string edition) => (edition ?? "").Trim().ToLowerInvariant() switch
    {
        "legal" => Legal,
        "accounting" => Accounting,
        "insurance" => Insurance,
        "investigation" => Investigation,
        "health" or "" => Health_,
        _ => Business_, // an edition we do not know: say nothing specific rather than something wrong
    };

    /// <summary>
    /// Only the edition is trimmed and lower-cased, and the code is compared exactly as given. A
    /// differently cased code, or one from another edition such as bank under health, returns null.
    /// ForContact is built on this lookup, so such a code is never treated as a contact.
    /// </summary>
    public static RecipientKind? Find(string edition, string code) =>
        For(edition).FirstOrDefault(k => k.Code == code);

    /// <summary>The label for a code, falling back to another edition's word, so a matter saved
    /// under one product is not blank if it is ever opened under another.</summary>
    public static string Label(string edition, string code) =>
        Find(edition, code)?.Label
        ?? All.FirstOrDefault(k => k.Code == code)?.Label
        ?? code;

    /// <summary>
    /// All walks the editions in this order and is rebuilt on every call, so Label's fallback takes
    /// the first edition that holds the code. For example, lawyer under legal resolves to health's
    /// "Solicitor or lawyer", and agency under health resolves to accounting's "Government agency".
    /// </summary>
    static IEnumerable<RecipientKind> All =>
        Health_.Concat(Legal).Concat(Accounting).Concat(Insurance).Concat(Investigation).Concat(Business_);

    /// <summary>
    /// Whether this recipient is a contact from the practice's list. The someone-else recipients
    /// are, because the letter has to go somewhere in particular. The person being asked about is
    /// not: they are the subject, and they send it to themselves.
    /// </summary>
    public static bool ForContact(string edition, string code) =>
        Find(edition, code) is { Person: false };

    /// <summary>
    /// This is also the list for a null or blank edition, because For turns both into the empty
    /// string.
    /// </summary>
    static readonly IReadOnlyList<RecipientKind> Health_ =
    [
        P(Patient, "Patient"),
        new(Practice, "Medical practice", false, "Their reference", Health),
        new(Lawyer, "Solicitor or lawyer", false, "Matter or file number", Law),
        new(Insurer, "Insurer", false, "Claim number", Shield),
        new(Other, "Other", false, "Case or claim number", More),
    ];

    static readonly IReadOnlyList<RecipientKind> Legal =
    [
        P(Client, "Client"),
        new(Firm, "Another firm", false, "Their reference", Org),
        new(Barrister, "Barrister", false, "Their reference", Law),
        new(Court, "Court", false, "Court file number", Law),
        new(Other, "Other", false, "Their reference", More),
    ];

    static readonly IReadOnlyList<RecipientKind> Accounting =
    [
        P(Client, "Client"),
        new(Bank, "Bank or lender", false, "Their reference", Money),
        new(Accountant, "Another accountant", false, "Their reference", Org),
        new(Agency, "Government agency", false, "Their reference", Shield),
        new(Other, "Other", false, "Their reference", More),
    ];

    /// <summary>
    /// This list reuses insurer, lawyer and practice with the same labels as health, but in a
    /// different order. Only the person card first and Other last are fixed positions.
    /// </summary>
    static readonly IReadOnlyList<RecipientKind> Insurance =
    [
        P(Claimant, "Claimant"),
        new(Insurer, "Insurer", false, "Claim number", Shield),
        new(Lawyer, "Solicitor or lawyer", false, "Matter or file number", Law),
        new(Practice, "Medical practice", false, "Their reference", Health),
        new(Other, "Other", false, "Their reference", More),
    ];

    static readonly IReadOnlyList<RecipientKind> Investigation =
    [
        P(Subject, "Subject"),
        new(Instructing, "Instructing client", false, "Their reference", People),
        new(Lawyer, "Solicitor or lawyer", false, "Matter or file number", Law),
        new(Agency, "Police or agency", false, "Their reference", Shield),
        new(Other, "Other", false, "Their reference", More),
    ];

    /// <summary>
    /// Any edition name For does not recognise gets this list.
    /// </summary>
    static readonly IReadOnlyList<RecipientKind> Business_ =
    [
        P(Customer, "Customer or client"),
        new(Business, "Business", false, "Their reference", Org),
        new(Lawyer, "Solicitor or lawyer", false, "Matter or file number", Law),
        new(Agency, "Government agency", false, "Their reference", Shield),
        new(Other, "Other", false, "Their reference", More),
    ];
}
