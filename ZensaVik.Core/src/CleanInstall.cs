/*
 * Deletes old files that ZensaVik leaves in its user data, updates and Temp folders, using one
 * rule per folder and kind of file. StartupRules builds the rules from the install folders, Temp
 * and any pending update, and Scope builds the set of folders a rule may touch. Tidy runs each
 * rule through an ITidyFiles: it checks the rule's folder against the scope first, then each
 * file's folder, name, keep test and age. Read and delete failures are swallowed per file and per
 * folder, so one locked file never stops the rest.
 */
using System;
using System.Linq;

namespace ZensaVik.Core;

// The things ZensaVik puts in Temp and ZensaVik's User Data folders that slowly pile up and are never removed, and the tidy that clears them.
public sealed record TidyScope
{
    public TidyScope(string Own, System.Collections.Generic.IReadOnlyList<string> Shared)
    {
        this.Own = Own;
        this.Shared = Shared;
    }

    // What this user's ZensaVik folders are.
    public string Own { get; init; } = "";
    /// <summary>
    /// Shared folders pass Allows only as exact matches and never through their subfolders, whereas
    /// Own also lets through any folder that OriginalFiles.IsUnder places beneath it.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> Shared { get; init; } = [];

    // Is `folder` ZensaVik's to tidy? Tidying the wrong folder would be worse than never tidying at all.
    public bool Allows(string folder)
        => folder.Length > 0
        && !folder.Replace('/', '\\').Split('\\').Any(p => p is ".." or ".")
        && (Win.Same(folder, Own) || OriginalFiles.IsUnder(folder, Own) || Shared.Any(s => Win.Same(folder, s)));
}

// A folder to clear: the files in it that ZensaVik put there and that have been there long enough to be the one running, not begun.
// Deletes only from the same folder it enumerated, so a link can never be steered outside it.
public sealed record TidyRule
{
    /// <summary>
    /// When Keep is null, no file is held back. RemoveIfEmpty asks Tidy to try removing Folder
    /// itself after the file pass.
    /// </summary>
    public TidyRule(string Folder, System.Func<string, bool> Matches, TimeSpan MinAge, System.Func<string, bool>? Keep = null, bool RemoveIfEmpty = false)
    {
        this.Folder = Folder;
        this.Matches = Matches;
        this.MinAge = MinAge;
        this.Keep = Keep;
        this.RemoveIfEmpty = RemoveIfEmpty;
    }

    public string Folder { get; init; } = "";
    public System.Func<string, bool> Matches { get; init; } = static _ => false;
    /// <summary>
    /// This is measured against the time since the file's last write, so TimeSpan.Zero lets any
    /// matching file go at once.
    /// </summary>
    public TimeSpan MinAge { get; init; }
    public System.Func<string, bool>? Keep { get; init; }
    public bool RemoveIfEmpty { get; init; }
}

// The files ZensaVik leaves behind in Temp and in User Data.
public static class WorkingFolders
{
    // Older than this, a working file is no longer being used.
    public static readonly TimeSpan StaleAfter = TimeSpan.FromHours(24);

    // The folder in Temp the setup test writes its test PDF to.
    public const string SetupTestFolder = "ZensaVik setup test";

    // Is this a working file ZensaVik puts in the Temp folder itself?
    // zensavik-link-[32 hex].srf1 and ZensaVik-[32 hex].srf are working copies; the diagnostic log is ZensaVik's too.
    public static bool IsZensaVikTempName(string name)
        => Hex32(name, "zensavik-link-", ".srf1") || Hex32(name, "ZensaVik-", ".srf")
                            || string.Equals(name, "ZensaVik diagnostic log.txt", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True only for the prefix, then exactly 32 ASCII hex digits, then the suffix, all ignoring
    /// case. For "ZensaVik-" and ".srf" the length must be 10 + 32 + 4 = 46, so a
    /// "zensavik-link-…srf1" name, which also starts with "zensavik-" ignoring case, fails on its
    /// length of 52.
    /// </summary>
    private static bool Hex32(string name, string prefix, string suffix)
        => name.Length == prefix.Length + 32 + suffix.Length
           && name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
           && name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
           && name[prefix.Length..][..32].All(char.IsAsciiHexDigit);

    // The tidying to run at startup, in any running copy (so tidying happens whenever ZensaVik is running, not only
    // when it is about to be updated).
    public static System.Collections.Generic.IReadOnlyList<TidyRule> StartupRules(InstallFolders folders, string tempFolder, ZensaVik.Core.Updates.PendingUpdate? pending, ZensaVik.Core.Updates.SemVersion current)
    {
        string updates = UpdatesFolder(folders);
        // Two rules share the updates folder. The first has no minimum age but spares .part files,
        // and the second removes .part files only after StaleAfter, so a download in progress
        // survives while a forgotten one is cleared. A pending file is kept only when its version
        // parses to one greater than current.
        return new TidyRule[]
        {
            // Everything in the updates folder goes at once, except a pending update newer than this version and a download still in progress.
            new TidyRule(updates, _ => true, TimeSpan.Zero, Keep: f => (pending is not null && Win.Same(f, pending.File) && ZensaVik.Core.Updates.SemVersion.Parse(pending.Version) is { } v && v > current) || f.EndsWith(".part", StringComparison.OrdinalIgnoreCase)),
            // A download that never finished, once it is stale.
            new TidyRule(updates, n => n.EndsWith(".part", StringComparison.OrdinalIgnoreCase), StaleAfter),
            new TidyRule(folders.UserData, n => n.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase), StaleAfter),
            new TidyRule(tempFolder, IsZensaVikTempName, StaleAfter),
            // The setup test's PDF, and its folder once empty.
            new TidyRule(Win.Join(tempFolder, SetupTestFolder), n => string.Equals(n, "ZensaVik test.pdf", StringComparison.OrdinalIgnoreCase), StaleAfter, RemoveIfEmpty: true)
        };
    }

    // Where ZensaVik keeps what it downloads to install later.
    public static string UpdatesFolder(InstallFolders folders)
        => Win.Join(folders.UserData, Updates.MachineUpdate.FolderName);

    // The folders ZensaVik puts things in, for running the tidying rules above.
    public static TidyScope Scope(InstallFolders folders, string tempFolder)
        => new(folders.UserData,
               [tempFolder,
                Win.Join(tempFolder, SetupTestFolder)]);

    // Runs the tidying once and returns how many files it deleted. A file or folder that can't be reached is left
    // for next time, since leaving these behind isn't an error.
    public static int Tidy(System.Collections.Generic.IReadOnlyList<TidyRule> rules, TidyScope scope, ITidyFiles fs, DateTime nowUtc)
    {
        int tidied = 0;
        foreach (TidyRule rule in rules)
        {
            // The scope check comes before any enumeration, so a rule pointing outside ZensaVik's
            // folders reads nothing and deletes nothing.
            if (!scope.Allows(rule.Folder))
            {
                Diag.Warn("Tidy: a rule for a folder that isn't ZensaVik's was skipped.");
                continue;
            }

            try
            {
                // If reading the folder throws, the outer catch skips the rest of this rule,
                // including its folder removal.
                foreach (string file in fs.Files(rule.Folder))
                {
                    try
                    {
                        // Any one of these skips the file: its folder isn't exactly the rule's
                        // folder, Matches rejects its name, Keep holds it, WriteUtc gives no time,
                        // or it is younger than MinAge. With a MinAge of 24 hours, a file last
                        // written 23 hours before nowUtc stays and one written 25 hours before is
                        // deleted.
                        if (!Win.Same(Win.Folder(file), rule.Folder) || !rule.Matches(OriginalFiles.Name(file)) || (rule.Keep?.Invoke(file) ?? false) || fs.WriteUtc(file) is not { } time || nowUtc - time < rule.MinAge)
                        {
                            continue;
                        }
                        // The file is counted only after Delete returns, so a delete that throws
                        // adds nothing.
                        fs.Delete(file);
                        tidied++;
                    }
                    catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
                    {
                        // A file in use or locked is left for a later run.
                    }
                }
                // This runs after the file pass, so the folder can already be empty once its last
                // matching file is gone.
                if (rule.RemoveIfEmpty)
                {
                    fs.DeleteFolderIfEmpty(rule.Folder);
                }
            }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
            {
                // A folder that can't be read is left for a later run.
            }
        }
        return tidied;
    }

    // The sent copies that are in the printed folder, each once.
    public static System.Collections.Generic.IReadOnlyList<string> OwnCopies(System.Collections.Generic.IEnumerable<string> sent, string printedFolder)
        => sent.Where(p => Win.Same(Win.Folder(p), printedFolder)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}
