/*
 * Issues random six-character patient references from a 31-symbol alphabet and turns typed or
 * spoken-back input into that stored form. Format shows a stored value grouped with the prefix, so
 * "ABCD23" becomes "SR-ABCD-23". Normalise accepts that shown form and returns the bare six
 * characters again.
 */
using System.Security.Cryptography;

namespace ZensaVik.Contracts;

/// <summary>
/// How a patient writes the reference number ZensaVik tells them to give the practice.
///
/// The number has to be easy to pass over the phone and to type back afterwards: letters and
/// numbers only, nothing an accent, a language or a lower-case letter changes, and no character
/// that could be read two ways (so no O/0 and no I/1). Six characters from 31 is 887 million.
/// </summary>
public static class CallerReferences
{
    /// <summary>Digits then the alphabet; <c>Alphabet</c> and <c>Normalise</c> must agree on it.</summary>
    public const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";

    /// <summary>The reference's own length, without the prefix.</summary>
    public const int Length = 6;

    /// <summary>What precedes a reference when shown: <c>SR-</c> then four, a hyphen, two.</summary>
    public const string Prefix = "SR";

    /// <summary>A fresh reference, from a cryptographic generator.</summary>
    public static string New()
    {
        // The six characters are built on the stack, so the only heap allocation is the final
        // string.
        Span<char> value = stackalloc char[Length];
        for (var i = 0; i < Length; i++)
        {
            // GetInt32(31) returns a uniform index in 0..30, so every symbol is equally likely.
            value[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        }
        return value.ToString();
    }

    /// <summary>How to show one. The stored value is the whole lookup — grouping it changes nothing and means nothing.</summary>
    public static string Format(string stored) => $"{Prefix}-{stored[..4]}-{stored[4..]}";

    /// <summary>
    /// The stored form of a reference as it was written, or <see langword="null"/> when it
    /// cannot be one. Spaces, hyphens, dots, underscores and dashes are dropped, the text is
    /// upper-cased and a leading prefix is removed; anything short of a clean six characters
    /// from the alphabet is not matched.
    /// </summary>
    public static string? Normalise(string? typed)
    {
        // Very long input is rejected before any copying or filtering is done.
        if (typed is null || typed.Length > 40) return null;

        // Drops whitespace, hyphens, dots, underscores, en and em dashes, then upper-cases, e.g.
        // "sr-abcd 23" becomes "SRABCD23".
        var value = new string(typed.Where(c => !char.IsWhiteSpace(c) && c is not ('-' or '.' or '_' or '–' or '—')).ToArray()).ToUpperInvariant();
        // The prefix is removed only when exactly eight characters remain, so a bare reference
        // such as "SR2345" keeps its leading S and R.
        if (value.Length == Prefix.Length + Length && value.StartsWith(Prefix, StringComparison.Ordinal)) value = value[Prefix.Length..];

        // Any leftover symbol outside the alphabet fails the match; for example "ABCD10" is
        // rejected because 1 and 0 are absent.
        if (value.Length != Length || !value.All(c => Alphabet.Contains(c))) return null;
        return value;
    }
}

/// <summary>
/// A request to look up a caller by the reference number they give.
/// </summary>
public sealed record CallerLookupRequest(string Reference);
