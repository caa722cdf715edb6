/*
 * Builds the app's own zensavik: links. A toast carries one, Windows starts the exe with it, and
 * AppCommandLine reads the verb back out on the other side.
 */
using ZensaVik.Core;

namespace PDFCompressor;

/// <summary>The zensavik: link scheme the install registers for this app.</summary>
internal static class Protocol
{
    /// <summary>The link that brings a verb back to the app: "received" gives zensavik:received.</summary>
    internal static string Link(string verb) => AppCommandLine.Scheme + verb;
}
