/*
 * Holds one process-wide DiagnosticLog and forwards each call to it, so components log through
 * static methods without holding a reference to the log.
 */
namespace ZensaVik.Core;

/// <summary>
/// The seam every component writes through, so none of them holds a file path or cares whether there is a log
/// at all. Until a log is <see cref="Use">wired up</see>, these are no-ops.
/// </summary>
public static class Diag
{
    /// <summary>
    /// Null until Use is called, and until then every forwarder does nothing; a later Use replaces
    /// the target for all calls that follow.
    /// </summary>
    public static DiagnosticLog? Log { get; private set; }

    /// <summary>Sets the log every call below writes to.</summary>
    public static void Use(DiagnosticLog log) => Log = log;

    public static void Info(string message) => Log?.Info(message);

    /// <summary>A failure, an outage, a fallback — anything the user is about to be shown.</summary>
    public static void Warn(string message) => Log?.Warn(message);

    /// <summary>A failure with its exception attached (type, HTTP status, the inner chain and the cleaned
    /// stack).</summary>
    public static void Warn(string what, Exception ex) => Log?.Warn(what, ex);

    /// <summary>A failure with its exception attached, written at error level.</summary>
    public static void Error(string what, Exception ex) => Log?.Error(what, ex);
}
