/*
 * Sets the contract for a sending step: callers run Start, reread InProgress, Busy and NextText
 * whenever Changed fires, and await the Task returned by AdvanceAsync.
 */
using System;
using System.Threading.Tasks;

namespace PDFCompressor;

/// <summary>
/// The destination contract: what a step needs from the send state machine and
/// what a concrete destination implements.
/// </summary>
internal interface ISendStep
{
    /// <summary>True while the step is in progress.</summary>
    bool InProgress { get; }

    /// <summary>True while the step is busy.</summary>
    bool Busy { get; }

    /// <summary>Label for the Send button.</summary>
    string? NextText { get; }

    /// <summary>Raised when the step's state changes.</summary>
    event Action Changed;

    /// <summary>Begin the step.</summary>
    void Start();

    Task AdvanceAsync();
}
