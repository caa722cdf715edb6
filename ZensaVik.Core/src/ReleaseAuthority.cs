/*
 * Holds each lawful ground for releasing records as an immutable record, with a fixed list of
 * grounds for each practice type and the ticks staff must give before sending. For picks a
 * practice's list, Suggested picks that list's default ground for a kind of recipient, and Checks
 * or ChecksFor turn the chosen ground into its checklist. That checklist is the ground's own
 * checks, followed by two shared approval checks when Approval is set. The practice lists are
 * built through In, which copies each entry with its practice filled in so the shared checks are
 * worded for that practice; the generic All list is not stamped. WithholdCheck is declared above
 * All because static initializers run in textual order, and All reads it while it is being built.
 */
using System.Collections.Generic;
using System.Linq;
namespace ZensaVik.Core;

/// <summary>
/// Why the matter can go out, and the checks that go with each reason. The headings are in plain
/// words; the short name and the glyph are only for the short list and the transfer record.
/// </summary>
public sealed record ReleaseAuthority
{
    /// <summary>
    /// Plain-words heading for the full list. ToString returns it, so anything that shows the
    /// record as text shows this heading.
    /// </summary>
    public required string Label { get; init; }

    /// <summary>
    /// Wording kept as the reason for release. Square-bracket blanks such as [date], [who] or
    /// [court and reference number] stay in as literal text, and nothing in this record fills them
    /// in.
    /// </summary>
    public required string Record { get; init; }

    /// <summary>True for a release to someone other than the person the records are about.</summary>
    public bool ThirdParty { get; init; }

    /// <summary>True for a transfer of the file or of care to a new practice.</summary>
    public bool Transfer { get; init; }

    /// <summary>
    /// When set, Checks appends the two shared checks after Extra, the scope check first and then
    /// the approver. For example, the generic signed patient authority has two checks of its own,
    /// so its checklist ends with four. ThirdParty does not imply this: the transfers in the legal
    /// and accounting lists are third-party releases without Approval, so they get only their own
    /// check. Checks builds a new list and new shared checks on every read, so two reads match in
    /// content but are not the same instances.
    /// </summary>
    public bool Approval { get; init; }

    /// <summary>
    /// Short name for the short list. It is empty by default, though every entry here sets it.
    /// Several lists reuse the same short names, such as "Other legal requirement".
    /// </summary>
    public string Short { get; init; } = "";

    /// <summary>
    /// A single escaped character shown beside the ground, empty by default. The same code is
    /// reused across lists for the same kind of ground; for example, every own-request entry uses
    /// the same one.
    /// </summary>
    public string Glyph { get; init; } = "";

    /// <summary>
    /// Checks particular to this ground, placed first in Checks in the order written here. It is
    /// empty when unset, and with Approval false that leaves no checks at all, as for the generic
    /// patient's-care entry. For the generic patient's own request, ChecksFor(false) returns all
    /// three of its checks, while ChecksFor(true) drops any whose WithoutPhotoId is set. Only that
    /// entry's identity check passes true as its last ReleaseCheck argument.
    /// </summary>
    public IReadOnlyList<ReleaseCheck> Extra { get; init; } = [];

    /// <summary>
    /// Stamped only by In, so entries of the five practice lists carry their own type while entries
    /// of All keep the enum's default value. OnlyAskedFor and Approved read it on every access
    /// through PracticeWords.For. For the generic list, their wording therefore follows whatever
    /// PracticeWords gives for that default.
    /// </summary>
    public PracticeType Practice { get; init; }

    /// <summary>
    /// Recipient kinds for which Suggested offers this ground. Matching is exact, case-sensitive
    /// string equality, so "Lawyer" would not find "lawyer", and a null kind makes Suggested return
    /// null without searching. An entry may name several kinds, and an entry with none is never
    /// suggested. No kind appears twice within one list here; if one did, the earlier entry would
    /// win.
    /// </summary>
    public IReadOnlyList<string> SuggestedFor { get; init; } = [];

    /// <summary>
    /// Set only on the generic transfer-of-care entry, which is how TransferOfCare finds it; First
    /// would throw if no entry in All had it. The transfer entries in the practice lists leave it
    /// false, so TransferOfCare always returns the generic entry whatever the practice.
    /// </summary>
    public bool SignedForm { get; init; }

    /// <summary>
    /// Defaults to true. Only the own-request entries set it false, since there the records go back
    /// to the person they are about.
    /// </summary>
    public bool ToOrganisation { get; init; } = true;

    /// <summary>
    /// Shared by every release that needs approval: only what was asked for goes out. It takes the
    /// practice's own word for what's being sent.
    /// </summary>
    private ReleaseCheck OnlyAskedFor => new(
        $"Covers only the {PracticeWords.For(Practice).Items} you're sending?",
        $"Remove anything they didn't ask for, then come back.", false);

    /// <summary>
    /// Shared by every release that needs approval: the OK of the practice's approver. Like the scope
    /// check, it takes the practice's own word for who that is.
    /// </summary>
    private ReleaseCheck Approved => new(
        $"Approved by {PracticeWords.For(Practice).Approver}?",
        $"Get {PracticeWords.For(Practice).Approver}'s OK first. Your files stay here until then.", false);

    /// <summary>
    /// Withholds what shouldn't be released: other people's details, and anything that could cause
    /// serious harm. The patient's own request carries it.
    /// </summary>
    private static readonly ReleaseCheck WithholdCheck = new(
        "Checked for anything you shouldn't release?",
        "Remove other people's details, or anything that could cause serious harm, then come back.", false);

    /// <summary>The generic list, for any practice without a list of its own.</summary>
    public static IReadOnlyList<ReleaseAuthority> All { get; } =
    [
        new() { Label = "Patient's own request for their records", Short = "Patient's own request",
                SuggestedFor = ["patient"],
                Glyph = "\uE77B", ToOrganisation = false,
                Record = "patient's own request for access (written request on file)",
                Extra = [new ReleaseCheck("Written request on file?",
                            "Get the request in writing first.", false),
                         new ReleaseCheck("Their identity checked?",
                            "Check who they are first, or add photo ID.", true),
                         WithholdCheck] },
        new() { Label = "Patient's care: referral or treating provider", Short = "Patient's care or referral",
                SuggestedFor = ["practice"],
                Glyph = "\uE95E", Record = "for the patient's care (referral / treating provider)" },
        new() { Label = "Transfer of care to a new practice (signed request)", Short = "Transfer to a new practice",
                Glyph = "\uE8AB", Record = "transfer of care - signed patient transfer request on file",
                Transfer = true, SignedForm = true,
                Extra = [new ReleaseCheck("Signed transfer request on file?",
                            "Ask the new practice for the patient's signed transfer request.", false)] },

        // Each of these is a disclosure - a release to someone who isn't the person - so each takes
        // the practice's approval.
        new() { Label = "Signed patient authority (solicitor, insurer, employer, family)", Short = "Signed patient authority",
                SuggestedFor = ["lawyer", "insurer"],
                Glyph = "\uE70F",
                Record = "signed patient authority dated [date] for [who]", ThirdParty = true, Approval = true,
                Extra = [new ReleaseCheck("Signed and dated in the last 12 months, naming who gets which records?",
                            "Ask the requester for a current authority that names them and the records.", false),
                         new ReleaseCheck("Patient agrees to release any mental or sexual health information in it?",
                            "Check with the patient and note it in their file, or take that information out first.", false)] },
        new() { Label = "Subpoena, warrant or court order", Short = "Subpoena or court order",
                Glyph = "\uE8F1",
                Record = "subpoena / warrant / court order [court and reference number]", ThirdParty = true, Approval = true,
                Extra = [new ReleaseCheck("The subpoena or order is on file?",
                            "Keep a copy of the subpoena or order before releasing anything.", false)] },
        new() { Label = "Police or other enforcement body (legal notice)", Short = "Police or legal notice",
                Glyph = "\uEA18",
                Record = "enforcement-related disclosure to [agency], notice [reference number] - written note required (APP 6.5)",
                ThirdParty = true, Approval = true,
                Extra = [new ReleaseCheck("A warrant or written notice is on file?",
                            "A request by phone or at the desk isn't enough. Ask for a warrant or written notice. A written note of the disclosure is required (APP 6.5).", false)] },
        new() { Label = "Serious threat to life, health or safety", Short = "Serious threat to safety",
                Glyph = "\uE7BA",
                Record = "serious threat to life, health or safety - [reason]", ThirdParty = true, Approval = true },
        new() { Label = "Other legal requirement", Short = "Other legal requirement",
                Glyph = "\uE8A5",
                Record = "required or authorised by law - [which law or notice]", ThirdParty = true, Approval = true },
    ];

    // The practices with a list of their own; each entry is stamped with its practice.
    private static readonly IReadOnlyList<ReleaseAuthority> Legal =
        In(PracticeType.Legal,
        [
            new() { Label = "Client's own request or instructions", Short = "Client's own request",
                    SuggestedFor = ["client"],
                    Glyph = "\uE77B", ToOrganisation = false,
                    Record = "client's request (written instructions on file)",
                    Extra = [new ReleaseCheck("Instructions in writing, and the client's identity confirmed?",
                                "Get the instructions in writing and confirm who they are first.", false)] },
            new() { Label = "Counsel, expert or agent briefed on the matter", Short = "Counsel, expert or agent",
                    SuggestedFor = ["barrister"],
                    Glyph = "\uE716", Record = "briefing [counsel / expert / agent] on [matter]",
                    Extra = [new ReleaseCheck("Within the client's instructions for this matter?",
                                "Check the client's instructions cover sending these documents.", false)] },
            new() { Label = "Other side or their lawyers (disclosure, settlement, agreed exchange)", Short = "Other side or their lawyers",
                    SuggestedFor = ["firm"],
                    Glyph = "\uE8F2", Record = "to [party / firm] - [disclosure / settlement / agreed exchange] in [matter]",
                    ThirdParty = true, Approval = true,
                    Extra = [new ReleaseCheck("Client's instructions or a court direction cover this?",
                                "Get the client's instructions, or check the court's direction, first.", false)] },
            new() { Label = "Transfer of the file to new solicitors (signed authority)", Short = "New solicitors",
                    Glyph = "\uE8AB", Record = "file transfer to [new firm] - client's signed authority on file",
                    ThirdParty = true, Transfer = true,
                    Extra = [new ReleaseCheck("Client's signed authority to transfer the file on file?",
                                "Ask the new firm for the client's signed authority.", false)] },
            new() { Label = "Subpoena, notice to produce or court order", Short = "Subpoena or notice to produce",
                    SuggestedFor = ["court"],
                    Glyph = "\uE8F1", Record = "subpoena / notice to produce / order [court and reference number]",
                    ThirdParty = true, Approval = true,
                    Extra = [new ReleaseCheck("The subpoena, notice or order is on file?",
                                "Keep a copy of the subpoena, notice or order before releasing anything.", false)] },
            new() { Label = "Regulator or enforcement body (written notice)", Short = "Regulator or enforcement",
                    Glyph = "\uEA18", Record = "required by [agency], notice [reference number]",
                    ThirdParty = true, Approval = true,
                    Extra = [new ReleaseCheck("The written notice is on file?", "Ask for the request in writing first.", false)] },
            new() { Label = "Other legal requirement", Short = "Other legal requirement",
                    Glyph = "\uE8A5", Record = "required or authorised by law - [which law or notice]",
                    ThirdParty = true, Approval = true },
        ]);

    /// <summary>
    /// Accounting list, in this order: own request, authorised contact, transfer, regulator, court
    /// order, other law. The transfer to a new accountant is a third-party release that is not
    /// marked for approval, so its checklist is just its one signed-authority check. The
    /// authorised-contact entry gets its one check plus the two shared ones, three in all.
    /// </summary>
    private static readonly IReadOnlyList<ReleaseAuthority> Accounting =
        In(PracticeType.Accounting,
        [
            new() { Label = "Client's own request", Short = "Client's own request",
                    SuggestedFor = ["client"],
                    Glyph = "\uE77B", ToOrganisation = false,
                    Record = "client's request (identity confirmed)",
                    Extra = [new ReleaseCheck("Request from the client, and their identity confirmed?",
                                "Confirm who they are first.", false)] },
            new() { Label = "Someone the client authorised (bank, lender, broker, adviser)", Short = "Client's authorised contact",
                    SuggestedFor = ["bank"],
                    Glyph = "\uE825",
                    Record = "client's written authority dated [date] for [bank / lender / broker / adviser]",
                    ThirdParty = true, Approval = true,
                    Extra = [new ReleaseCheck("Signed, dated and still current?",
                                "Ask the client for a current, signed authority.", false)] },
            new() { Label = "Transfer to a new accountant (professional clearance)", Short = "New accountant",
                    SuggestedFor = ["accountant"],
                    Glyph = "\uE8AB", Record = "transfer to [new accountant] - client's signed authority on file", ThirdParty = true, Transfer = true,
                    Extra = [new ReleaseCheck("Client's signed authority on file?", "Ask the new accountant for the client's signed authority.", false)] },
            new() { Label = "ATO, TPB or other regulator (written notice)", Short = "ATO, TPB or regulator",
                    SuggestedFor = ["agency"],
                    Glyph = "\uEA18",
                    Record = "notice from [agency], reference [number]", ThirdParty = true, Approval = true,
                    Extra = [new ReleaseCheck("The written notice is on file?", "Ask for the request in writing first.", false)] },
            new() { Label = "Subpoena or court order", Short = "Subpoena or court order",
                    Glyph = "\uE8F1",
                    Record = "subpoena / court order [court and reference number]", ThirdParty = true, Approval = true,
                    Extra = [new ReleaseCheck("The subpoena or order is on file?", "Keep a copy of the subpoena or order before releasing anything.", false)] },
            new() { Label = "Other legal requirement", Short = "Other legal requirement",
                    Glyph = "\uE8A5",
                    Record = "required or authorised by law - [which law or notice]", ThirdParty = true, Approval = true },
        ]);

    /// <summary>
    /// Insurance list, led by the instructing insurer or client. That entry is neither third-party
    /// nor marked for approval, so its single check is its whole checklist. Suggested with
    /// "insurer" returns it here, whereas in the generic list the same kind returns the signed
    /// patient authority. This list has no transfer entry, so Transfer is false throughout.
    /// </summary>
    private static readonly IReadOnlyList<ReleaseAuthority> Insurance =
        In(PracticeType.Insurance,
        [
            new() { Label = "Report for the instructing insurer or client", Short = "Instructing insurer or client",
                    SuggestedFor = ["insurer"],
                    Glyph = "\uE8B7", Record = "report for [insurer / client] under instructions [reference]",
                    Extra = [new ReleaseCheck("Going to the insurer or client who instructed you?", "Check the instructions: send only to who instructed you.", false)] },
            new() { Label = "Claimant's own request", Short = "Claimant's own request",
                    SuggestedFor = ["claimant"],
                    Glyph = "\uE77B", ToOrganisation = false,
                    Record = "claimant's request (identity confirmed)",
                    Extra = [new ReleaseCheck("Request in writing, and the claimant's identity confirmed?",
                                "Get the request in writing and check who they are first.", false)] },
            new() { Label = "Lawyers for a party (signed authority)", Short = "Lawyers for a party",
                    SuggestedFor = ["lawyer"],
                    Glyph = "\uE70F", Record = "to [firm] for [party] - signed authority dated [date]", ThirdParty = true, Approval = true,
                    Extra = [new ReleaseCheck("Signed, dated and still current?", "Ask the requester for a current, signed authority.", false)] },
            new() { Label = "AFCA or a scheme regulator (written notice)", Short = "AFCA or regulator",
                    Glyph = "\uEA18", Record = "required by [AFCA / regulator], notice [reference]", ThirdParty = true, Approval = true,
                    Extra = [new ReleaseCheck("The written notice is on file?", "Ask for the request in writing first.", false)] },
            new() { Label = "Subpoena or court order", Short = "Subpoena or court order",
                    Glyph = "\uE8F1", Record = "subpoena / court order [court and reference number]", ThirdParty = true, Approval = true,
                    Extra = [new ReleaseCheck("The subpoena or order is on file?", "Keep a copy of the subpoena or order before releasing anything.", false)] },
            new() { Label = "Other legal requirement", Short = "Other legal requirement",
                    Glyph = "\uE8A5", Record = "required or authorised by law - [which law or notice]", ThirdParty = true, Approval = true },
        ]);

    /// <summary>
    /// Investigation list, shaped like the insurance one but with "instructing" and "subject" as
    /// the kinds for its first two entries. Its police entry is suggested for "agency" and carries
    /// one check plus the two shared ones. Like the insurance list, it has no transfer entry.
    /// </summary>
    private static readonly IReadOnlyList<ReleaseAuthority> Investigation =
        In(PracticeType.Investigation,
        [
            new() { Label = "Report for the instructing client (insurer, employer, lawyer)", Short = "Instructing client",
                    SuggestedFor = ["instructing"],
                    Glyph = "\uE8B7", Record = "report for [client] under instructions [reference]",
                    Extra = [new ReleaseCheck("Going to the client who instructed you?", "Check the instructions: send only to who instructed you.", false)] },
            new() { Label = "Subject's own request", Short = "Subject's own request",
                    SuggestedFor = ["subject"],
                    Glyph = "\uE77B", ToOrganisation = false,
                    Record = "subject's request (identity confirmed)",
                    Extra = [new ReleaseCheck("Request in writing, and the subject's identity confirmed?",
                                "Get the request in writing and check who they are first.", false)] },
            new() { Label = "Lawyers for a party (signed authority)", Short = "Lawyers for a party",
                    SuggestedFor = ["lawyer"],
                    Glyph = "\uE70F", Record = "to [firm] for [party] - signed authority dated [date]", ThirdParty = true, Approval = true,
                    Extra = [new ReleaseCheck("Signed, dated and still current?", "Ask the requester for a current, signed authority.", false)] },
            new() { Label = "Police or other enforcement body (legal notice)", Short = "Police or legal notice",
                    SuggestedFor = ["agency"],
                    Glyph = "\uEA18", Record = "enforcement-related disclosure to [agency], notice [reference number] - written note required (APP 6.5)",
                    ThirdParty = true, Approval = true,
                    Extra = [new ReleaseCheck("The written notice is on file?", "Ask for the request in writing. A written note of the disclosure is required (APP 6.5).", false)] },
            new() { Label = "Subpoena or court order", Short = "Subpoena or court order",
                    Glyph = "\uE8F1", Record = "subpoena / court order [court and reference number]", ThirdParty = true, Approval = true,
                    Extra = [new ReleaseCheck("The subpoena or order is on file?", "Keep a copy of the subpoena or order before releasing anything.", false)] },
            new() { Label = "Other legal requirement", Short = "Other legal requirement",
                    Glyph = "\uE8A5", Record = "required or authorised by law - [which law or notice]", ThirdParty = true, Approval = true },
        ]);

    // Any other kind of business: the customer's or client's own request, or someone they authorised,
    // with checks worded for a counter or desk.
    private static readonly IReadOnlyList<ReleaseAuthority> Other =
        In(PracticeType.Other,
        [
            new() { Label = "Customer's or client's own request", Short = "Their own request",
                    SuggestedFor = ["customer"],
                    Glyph = "\uE77B", ToOrganisation = false,
                    Record = "customer's or client's own request (identity confirmed)",
                    Extra = [new ReleaseCheck("Request from them, and their identity confirmed?", "Confirm who they are first.", false)] },
            new() { Label = "Someone they authorised (signed authority)", Short = "Someone they authorised",
                    SuggestedFor = ["business", "lawyer"],
                    Glyph = "\uE70F", Record = "signed authority dated [date] for [who]", ThirdParty = true, Approval = true,
                    Extra = [new ReleaseCheck("Signed, dated and still current?", "Ask for a current, signed authority.", false)] },
            new() { Label = "Regulator or enforcement body (written notice)", Short = "Regulator or enforcement",
                    SuggestedFor = ["agency"],
                    Glyph = "\uEA18", Record = "required by [agency], notice [reference number]", ThirdParty = true, Approval = true,
                    Extra = [new ReleaseCheck("The written notice is on file?", "Ask for the request in writing first.", false)] },
            new() { Label = "Subpoena or court order", Short = "Subpoena or court order",
                    Glyph = "\uE8F1", Record = "subpoena / court order [court and reference number]", ThirdParty = true, Approval = true,
                    Extra = [new ReleaseCheck("The subpoena or order is on file?", "Keep a copy of the subpoena or order before releasing anything.", false)] },
            new() { Label = "Other legal requirement", Short = "Other legal requirement",
                    Glyph = "\uE8A5", Record = "required or authorised by law - [which law or notice]", ThirdParty = true, Approval = true },
        ]);

    /// <summary>The first authority in the list suggested for this kind of recipient, or null.</summary>
    public static ReleaseAuthority? Suggested(IReadOnlyList<ReleaseAuthority> list, string kind) =>
        kind is null ? null : list.FirstOrDefault(a => a.SuggestedFor.Contains(kind));

    /// <summary>
    /// Copies each entry with a with expression, so each copy carries the given practice and the
    /// literal entries are left unchanged. The copy is shallow, so Extra and SuggestedFor refer to
    /// the same lists as the literal entries. List order is kept, which matters because Suggested
    /// returns the first match.
    /// </summary>
    private static IReadOnlyList<ReleaseAuthority> In(PracticeType practice, ReleaseAuthority[] list) =>
        [.. list.Select(a => a with { Practice = practice })];

    /// <summary>The transfer-of-care authority the receiving practice needs.</summary>
    public static ReleaseAuthority TransferOfCare => All.First(a => a.SignedForm);

    /// <summary>The list for a practice type; the generic list for any other.</summary>
    public static IReadOnlyList<ReleaseAuthority> For(PracticeType type) => type switch
    {
        PracticeType.Legal => Legal,
        PracticeType.Accounting => Accounting,
        PracticeType.Insurance => Insurance,
        PracticeType.Investigation => Investigation,
        PracticeType.Other => Other,
        _ => All
    };

    /// <summary>The checks for this move; with photo ID supplied, the checks it answers drop out.</summary>
    public IReadOnlyList<ReleaseCheck> ChecksFor(bool photoId) => [.. Checks.Where(c => !photoId || !c.WithoutPhotoId)];

    /// <summary>The checks the sender must tick before the move can go out - this move's own, then the two shared approval ones where approval is needed.</summary>
    public IReadOnlyList<ReleaseCheck> Checks =>
        [.. Extra, .. Approval ? new[] { OnlyAskedFor, Approved } : []];

    /// <summary>
    /// Returns Label, so the record shows as its heading wherever it becomes text, in place of the
    /// record's default text listing every property.
    /// </summary>
    public override string ToString() => Label;
}
