/*
 * Pairs each transfer's server summary with what this PC holds for it, one holder for incoming and
 * one for outgoing; Local stays null when nothing is held locally.
 */
using ZensaVik.Core;
using ZensaVik.Contracts;

namespace PDFCompressor;

/// <summary>An incoming transfer: what the server reports, and what this PC holds locally
/// for it, if anything.</summary>
internal sealed class TransferInSource
{
    public RecordsTransferSummary Server = default!;
    public RecordsTransferLocal? Local;
}

/// <summary>An outgoing transfer: what the server reports, and what this PC holds locally
/// for it, if anything.</summary>
internal sealed class TransferOutSource
{
    public RecordsOutSummary Server = default!;
    public RecordsOutLocal? Local;
}
