namespace ZensaVik.Contracts;

/// <summary>
/// A finding the client wants the operator to see. The client supplies the reason
/// and, where it applies, the sequence number of the log entry concerned.
/// <see cref="KeyLogProblems"/> lists the reasons the client itself can conclude.
/// </summary>
public sealed record KeyLogProblemReport(string Reason, long? Seq = null);

/// <summary>
/// The <c>reason</c> vocabulary the client speaks. These are things the client
/// itself can conclude about the key log.
/// </summary>
public static class KeyLogProblems
{
    /// <summary>The log doesn't chain onto itself here.</summary>
    public const string Chain = "chain";

    /// <summary>An entry's countersignature or the signed head doesn't verify with its stated key.</summary>
    public const string Signature = "signature";

    /// <summary>
    /// The log's own head is older than one the client has already acted on. The
    /// log cannot get older — it is append-only.
    /// </summary>
    public const string Rewound = "rewound";

    /// <summary>
    /// The log's own head is higher than a notary witness has confirmed.
    /// </summary>
    public const string Forked = "forked";

    /// <summary>A serving that doesn't name this account — a different account's log, or one not bound to an account at all.</summary>
    public const string NotOurs = "not_ours";

    /// <summary>A fetch whose method, host or user agent marks it as not coming from this client.</summary>
    public const string OtherPractice = "other_practice";

    /// <summary>Whether <paramref name="r"/> is a reason the client ever sends.</summary>
    public static bool IsKnown(string r) =>
        r is Chain or Signature or Rewound or Forked or NotOurs or OtherPractice;
}
