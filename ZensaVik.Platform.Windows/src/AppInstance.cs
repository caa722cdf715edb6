/*
 * The message a later start hands to the running copy over the single-instance pipe: a command and
 * the files or link that came with it. FromCommandLine turns a parsed command line into one. Encode
 * and Decode turn it into the text that crosses the pipe and back: one line per part, the command
 * first, as no file path or link holds a line break.
 */
using ZensaVik.Core;

namespace ZensaVik.Platform.Windows;

/// <summary>What one start of ZensaVik asks of the copy already running.</summary>
public static class AppInstance
{
    /// <summary>A command ("close", "tray", "received", "records-out", "open") and its files or link.</summary>
    public sealed record Message(string Command, IReadOnlyList<string> Files);

    /// <summary>
    /// A records-out link goes as "records-out" with the link as its one file, the received link as
    /// "received", a tray start with no files as "tray", and anything else as "open" with its files.
    /// </summary>
    public static Message FromCommandLine(AppCommandLine c) =>
        c.RecordsOutLink is { } link ? new("records-out", [link])
        : c.Link == "received" ? new("received", [])
        : c.Tray && c.Files.Count == 0 ? new("tray", [])
        : new("open", c.Files);

    public static string Encode(Message m) => string.Join("\n", [m.Command, .. m.Files]);

    /// <summary>Any text decodes: the first line is the command, the others the files.</summary>
    public static Message Decode(string text)
    {
        var lines = text.Split('\n');
        return new(lines[0], lines.Skip(1).ToArray());
    }
}
