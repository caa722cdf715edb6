/*
 * Pairs one sent original with its display name, folder text and checked state; Offered and Note
 * both derive from State.
 */
using ZensaVik.Contracts;
namespace ZensaVik.Core;

/// <summary>One original as the dialog shows it: where it is and whether it may be deleted.</summary>
public sealed record OriginalOffer(SentOriginal Sent, string Name, string Folder, OriginalState State, bool InUse = false)
{
    public bool Offered => State == OriginalState.Offered;

    /// <summary>
    /// InUse is mentioned only for an offered file; a missing file gets its own wording.
    /// </summary>
    public string Note => State switch
    {
        OriginalState.Offered => "in " + Folder + (InUse ? ". Open in another program: close it first" : ""),
        OriginalState.Missing => "Already gone",
        _ => "Kept: " + OriginalFiles.Reason(State),
    };
}
