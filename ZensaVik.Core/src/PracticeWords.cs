/*
 * Holds one fixed table of wording for each practice type and looks entries up by type or by a
 * typed key. For falls back to the first entry, Health, when a type has no entry. Parse falls back
 * to Health for a null, blank or unknown key. ForEdition returns null instead, so a caller can
 * tell an unknown code apart. The derived properties pass Type on to Terminology and
 * ReleaseAuthority, so the words here and the terms and reasons there are keyed by the same
 * PracticeType.
 */
namespace ZensaVik.Core;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// What a kind of practice calls things. The field is the same whether it is a GP's or a
/// law firm's; the words around it are not.
/// </summary>
public sealed class PracticeWords
{
    /// <summary>
    /// The lookup value for For and the value handed to Terminology and ReleaseAuthority. Each
    /// entry in All has its own Type, so For and ForEdition match at most one entry.
    /// </summary>
    public required PracticeType Type { get; init; }
    /// <summary>
    /// Compared by Parse and ForEdition after the input is trimmed and lower-cased, so "  Legal "
    /// finds the law firm entry.
    /// </summary>
    public required string Key { get; init; }
    /// <summary>
    /// Only feeds EditionName. It differs from Key for the Other entry, whose Edition is
    /// "Business".
    /// </summary>
    public required string Edition { get; init; }
    public required string Name { get; init; }
    public required string NameExample { get; init; }
    /// <summary>
    /// The noun for whoever the file is about. PrivacyGuide puts it into its note telling
    /// non-health practices how to read "patient".
    /// </summary>
    public required string Person { get; init; }
    public required string File { get; init; }
    public required string RightFile { get; init; }
    public required string Untouched { get; init; }
    public required string CheckAgainst { get; init; }
    public required string Approver { get; init; }
    /// <summary>
    /// A bracketed blank for a person's name, like NewPlace and AuthorityGap, whose square brackets
    /// also mark text to be filled in.
    /// </summary>
    public required string ApproverName { get; init; }
    public required string Heading { get; init; }
    public required string Act { get; init; }
    public required string Items { get; init; }
    public required string ReasonTip { get; init; }
    public required string NewPlace { get; init; }
    public required string AuthorityGap { get; init; }

    /// <summary>
    /// True only for the Health entry. PrivacyGuide adds a note that the guide is written for
    /// health practices whenever this is false.
    /// </summary>
    public bool HealthGuides => Type == PracticeType.Health;

    /// <summary>
    /// The order matters: For falls back to All[0], so the Health entry has to stay first for that
    /// fallback to mean Health.
    /// </summary>
    public static IReadOnlyList<PracticeWords> All { get; } =
    [
        new()
        {
            // Keys must stay lower-case. Parse and ForEdition lower-case the input before
            // comparing, so an upper-case Key here could never be matched.
            Type = PracticeType.Health, Key = "health", Edition = "Health",
            Name = "Health (GP, specialist, allied health)", NameExample = "e.g. Main Street Medical",
            Person = "patient", File = "the patient's file", RightFile = "the right patient's file",
            Untouched = "the patient's record", CheckAgainst = "the patient file or legal requestor",
            Approver = "the practitioner or practice manager", ApproverName = "[Practitioner / practice manager name]",
            Heading = "Disclosure of health information", Act = "disclosure", Items = "records",
            ReasonTip = "The legal basis for releasing these records. It goes on the disclosure record. Not sure? Ask the practitioner or practice manager.",
            NewPlace = "New practice: [practice name and address]",
            AuthorityGap = "[patient consent / signed authority / transfer of care / subpoena or warrant]",
        },
        new()
        {
            Type = PracticeType.Legal, Key = "legal", Edition = "Legal",
            Name = "Law firm", NameExample = "e.g. Ridgeway Lawyers",
            Person = "client", File = "the matter file", RightFile = "the right matter file",
            Untouched = "the matter file", CheckAgainst = "the matter file",
            Approver = "the supervising solicitor or principal", ApproverName = "[supervising solicitor / principal name]",
            Heading = "Release of client documents", Act = "release", Items = "documents",
            ReasonTip = "Why these documents are going out. It goes on the record. Not sure? Ask the supervising solicitor or principal.",
            NewPlace = "New firm: [firm name and address]",
            AuthorityGap = "[client's instructions / signed authority / file transfer / subpoena or notice]",
        },
        new()
        {
            Type = PracticeType.Accounting, Key = "accounting", Edition = "Accounting",
            Name = "Accounting or bookkeeping", NameExample = "e.g. Northgate Accounting",
            Person = "client", File = "the client file", RightFile = "the right client file",
            Untouched = "the client file", CheckAgainst = "the client file",
            Approver = "the partner or practice manager", ApproverName = "[partner / practice manager name]",
            Heading = "Release of client documents", Act = "release", Items = "documents",
            ReasonTip = "Why these documents are going out. It goes on the record. Not sure? Ask the partner or practice manager.",
            NewPlace = "New accountant: [name and address]",
            AuthorityGap = "[client's request / signed authority / transfer / notice]",
        },
        new()
        {
            Type = PracticeType.Insurance, Key = "insurance", Edition = "Insurance",
            Name = "Insurance (insurers, loss adjusters, claims assessors)",
            NameExample = "e.g. Coastline Loss Adjusting",
            Person = "claimant", File = "the claim file", RightFile = "the right claim file",
            Untouched = "the claim file", CheckAgainst = "the claim file or instructions",
            Approver = "the claims manager or team leader",
            ApproverName = "[claims manager / team leader name]",
            Heading = "Release of claim documents", Act = "release", Items = "documents",
            ReasonTip = "Why these documents are going out. It goes on the record. Not sure? Ask the claims manager or team leader.",
            NewPlace = "New insurer or adjuster: [name and address]",
            AuthorityGap = "[instructions / signed authority / notice / subpoena or order]",
        },
        new()
        {
            Type = PracticeType.Investigation, Key = "investigation", Edition = "Investigation",
            Name = "Investigation (private, workplace and fraud investigators)",
            NameExample = "e.g. Southern Cross Investigations",
            Person = "subject", File = "the case file", RightFile = "the right case file",
            Untouched = "the case file", CheckAgainst = "the case file or instructions",
            Approver = "the lead investigator or manager", ApproverName = "[lead investigator / manager name]",
            Heading = "Release of investigation documents", Act = "release", Items = "documents",
            ReasonTip = "Why these documents are going out. It goes on the record. Not sure? Ask the lead investigator or manager.",
            NewPlace = "New investigator: [name and address]",
            AuthorityGap = "[instructions / signed authority / notice / subpoena or order]",
        },
        new()
        {
            Type = PracticeType.Other, Key = "other", Edition = "Business",
            Name = "Other business", NameExample = "e.g. Coastal Property Management",
            Person = "customer or client", File = "their file", RightFile = "the right file",
            Untouched = "your records", CheckAgainst = "your records or the request",
            Approver = "your manager", ApproverName = "[manager name]",
            Heading = "Release of documents", Act = "release", Items = "documents",
            ReasonTip = "Why these documents are going out. It goes on the record. Not sure? Ask your manager.",
            NewPlace = "New provider: [name and address]",
            AuthorityGap = "[their request / signed authority / notice / subpoena or order]",
        },
    ];

    /// <summary>
    /// Falls back to the first entry rather than returning null, so callers always get a full set
    /// of words.
    /// </summary>
    public static PracticeWords For(PracticeType type)
        => All.FirstOrDefault(w => w.Type == type) ?? All[0];

    /// <summary>
    /// "claims" is accepted as another key for Insurance, although no entry has that key. For
    /// example, "Claims " gives Insurance, "legal" gives Legal, and null or "dentist" gives Health.
    /// </summary>
    public static PracticeType Parse(string? key)
        => key?.Trim().ToLowerInvariant() == "claims"
            ? PracticeType.Insurance
            : All.FirstOrDefault(w => w.Key == key?.Trim().ToLowerInvariant())?.Type
              ?? PracticeType.Health;

    /// <summary>
    /// Uses the same Key matching as Parse, but without the "claims" alias and without a fallback.
    /// It matches Key, not Edition, so "business" gives null while "other" gives Other.
    /// </summary>
    public static PracticeType? ForEdition(string? code)
        => All.FirstOrDefault(w => w.Key == code?.Trim().ToLowerInvariant())?.Type;

    /// <summary>
    /// For example, "Business Edition" for the Other entry and "Health Edition" for Health.
    /// </summary>
    public string EditionName => Edition + " Edition";
    /// <summary>
    /// Worked out again on every access from Type; nothing is cached here.
    /// </summary>
    public Terminology Terms => Terminology.For(Type);
    public IReadOnlyList<ReleaseAuthority> Reasons => ReleaseAuthority.For(Type);

    /// <summary>
    /// Anything that formats an entry as text shows the long name, such as "Law firm".
    /// </summary>
    public override string ToString() => Name;
}
