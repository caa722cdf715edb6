/*
 * Reads what one start of the exe was asked to do: a command (--install or --uninstall, running
 * otherwise), the switches that go with it (--tray, --quiet, --purge, --no-desktop, --no-startup),
 * a zensavik: link and any file paths. The parse of null is a plain run with nothing else, and a
 * switch it doesn't know is passed over rather than taken for a file.
 */
namespace ZensaVik.Core;

/// <summary>The command line as the app reads it: the command, its switches, the link it was opened
/// with and the files it was handed.</summary>
public sealed class AppCommandLine
{
    /// <summary>The app's own link scheme, as Windows hands a clicked link over: <c>zensavik:received</c>.</summary>
    public const string Scheme = "zensavik:";

    public AppCommand Command { get; private set; }

    /// <summary>Started with Windows: open hidden in the tray.</summary>
    public bool Tray { get; private set; }

    /// <summary>Install or uninstall without asking and without a message at the end.</summary>
    public bool Quiet { get; private set; }

    /// <summary>Uninstall deletes the data and the staff key as well.</summary>
    public bool Purge { get; private set; }

    public bool NoDesktop { get; private set; }
    public bool NoStartup { get; private set; }

    /// <summary>Paths handed over to send, in the order given.</summary>
    public IReadOnlyList<string> Files { get; private set; } = [];

    /// <summary>The verb of a zensavik: link, such as "received", lower case; null without a link.</summary>
    public string? Link { get; private set; }

    /// <summary>The whole link when it is a records-out one, for the records-out wizard to open.</summary>
    public string? RecordsOutLink { get; private set; }

    public static AppCommandLine Parse(string[]? args)
    {
        var c = new AppCommandLine();
        var files = new List<string>();
        foreach (var arg in args ?? [])
        {
            switch (arg.ToLowerInvariant())
            {
                case "--install": c.Command = AppCommand.Install; break;
                case "--uninstall": c.Command = AppCommand.Uninstall; break;
                case "--tray": c.Tray = true; break;
                case "--quiet": c.Quiet = true; break;
                case "--purge": c.Purge = true; break;
                case "--no-desktop": c.NoDesktop = true; break;
                case "--no-startup": c.NoStartup = true; break;
                default:
                    if (arg.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
                    {
                        // The verb runs to the first slash, so "zensavik:received/" reads as
                        // "received" and "zensavik:records-out/…" as "records-out".
                        var rest = arg[Scheme.Length..];
                        var slash = rest.IndexOf('/');
                        c.Link = (slash < 0 ? rest : rest[..slash]).ToLowerInvariant();
                        if (c.Link == ZensaVik.Core.RecordsOutLink.Verb) c.RecordsOutLink = arg;
                    }
                    // Any other "--" argument is a switch of another version: not a file.
                    else if (!arg.StartsWith("--", StringComparison.Ordinal) && arg.Trim().Length > 0)
                        files.Add(arg);
                    break;
            }
        }
        c.Files = files;
        return c;
    }
}
