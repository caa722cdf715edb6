/*
 * Keeps a checklist of files to send, one entry per path with path case ignored, and requires each
 * file to be previewed and then ticked. Each entry stores the size and last write time seen when
 * it was added or last updated. Callers pass the current size and time to MarkPreviewed and
 * SetChecked, and when these differ from what is stored, the marks are reset. Recheck does the
 * same for every previewed or ticked entry, using a callback that reads the current values.
 * Problem and AllChecked then report whether the list is ready.
 */
namespace ZensaVik.Core;

public sealed partial class FileChecklist
{
    public const string TickText = "Checked";
    public const string PreviewText = "Preview and check";
    public const string TickLocked = "Open Preview and check first.";

    public sealed partial record Entry(string Path, long Bytes, DateTime LastWriteUtc, DateTime? CheckedAt, DateTime? PreviewedAt = null)
    {
        /// <summary>
        /// Takes the text after the last backslash or slash, so "C:\docs\a.pdf" gives "a.pdf"; with
        /// neither separator, LastIndexOfAny returns -1 and the whole path is kept.
        /// </summary>
        public string Name => Path[(Path.LastIndexOfAny(new[] { '\\', '/' }) + 1)..];
        public bool CanCheck => Previewed;
    }

    /// <summary>
    /// Entries stay in the order they were added, and replacing an entry keeps its position.
    /// </summary>
    private readonly List<Entry> entries = [];

    public IReadOnlyList<Entry> Entries => entries;
    public int Count => entries.Count;
    /// <summary>
    /// An empty checklist is never complete, so at least one file is needed.
    /// </summary>
    public bool AllChecked => entries.Count > 0 && entries.All(e => e.Checked && e.Previewed);

    /// <summary>
    /// Matching is ordinal and ignores case, so "A.PDF" and "a.pdf" are the same entry.
    /// </summary>
    private int IndexOf(string path) => entries.FindIndex(e => string.Equals(e.Path, path, StringComparison.OrdinalIgnoreCase));
    public Entry? Find(string path) { int i = IndexOf(path); return i < 0 ? null : entries[i]; }

    /// <summary>
    /// Returns true only for a new path. An existing path is replaced in place with the new size
    /// and time and with both marks cleared, and the call returns false.
    /// </summary>
    public bool Add(string path, long bytes, DateTime lastWriteUtc)
    {
        int i = IndexOf(path);
        var entry = new Entry(path, bytes, lastWriteUtc, null);
        if (i >= 0) { entries[i] = entry; return false; }
        entries.Add(entry);
        return true;
    }

    public void Remove(string path)
    {
        int i = IndexOf(path);
        if (i >= 0) entries.RemoveAt(i);
    }

    public void Clear() => entries.Clear();

    /// <summary>
    /// Does nothing for an unknown path. A null size or time is not compared and leaves the stored
    /// value as it is. If either given value differs, the preview time becomes now and any tick is
    /// dropped. Otherwise the first preview time is kept.
    /// </summary>
    public void MarkPreviewed(string path, DateTime now, long? bytes = null, DateTime? lastWriteUtc = null)
    {
        int i = IndexOf(path);
        if (i < 0) return;
        var entry = entries[i];
        // The && checks bind tighter than ||, so a change in either value is enough.
        bool changed = bytes is not null && bytes != entry.Bytes
            || lastWriteUtc is not null && lastWriteUtc != entry.LastWriteUtc;
        entries[i] = entry with
        {
            PreviewedAt = changed ? now : entry.PreviewedAt ?? now,
            CheckedAt = changed ? null : entry.CheckedAt,
            Bytes = bytes ?? entry.Bytes,
            LastWriteUtc = lastWriteUtc ?? entry.LastWriteUtc
        };
    }

    /// <summary>
    /// Returns true only when the tick ends up set. Unticking always clears the tick and returns
    /// false, and an unknown path also returns false.
    /// </summary>
    public bool SetChecked(string path, bool on, DateTime now, long? bytes = null, DateTime? lastWriteUtc = null)
    {
        int i = IndexOf(path);
        if (i < 0) return false;
        var entry = entries[i];
        if (!on)
        {
            entries[i] = entry with { CheckedAt = null };
            return false;
        }
        if (!entry.Previewed) return false; // has to open the file before saying it's right
        bool changed = bytes is not null && bytes != entry.Bytes
            || lastWriteUtc is not null && lastWriteUtc != entry.LastWriteUtc;
        if (changed)
        {
            // the file changed since it was opened, so the tick no longer covers what would be sent
            entries[i] = entry with
            {
                CheckedAt = null,
                PreviewedAt = null,
                Bytes = bytes ?? entry.Bytes,
                LastWriteUtc = lastWriteUtc ?? entry.LastWriteUtc
            };
            return false;
        }
        // Ticking again keeps the original tick time.
        entries[i] = entry with { CheckedAt = entry.CheckedAt ?? now };
        return true;
    }

    public void ClearChecks()
    {
        for (int i = 0; i < entries.Count; i++)
            entries[i] = entries[i] with { CheckedAt = null, PreviewedAt = null };
    }

    /// <summary>
    /// Only previewed or ticked entries are checked. If stat returns null or a different size or
    /// time, both marks are cleared but the stored size and time are kept. Returns the cleared
    /// entries in their new state.
    /// </summary>
    public IReadOnlyList<Entry> Recheck(Func<string, (long bytes, DateTime lastWriteUtc)?> stat)
    {
        var cleared = new List<Entry>();
        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            if (!entry.Checked && !entry.Previewed) continue;
            var current = stat(entry.Path);
            if (current is { } found && found.bytes == entry.Bytes && found.lastWriteUtc == entry.LastWriteUtc) continue;
            entries[i] = entry with { CheckedAt = null, PreviewedAt = null };
            cleared.Add(entries[i]);
        }
        return cleared;
    }

    /// <summary>
    /// Returns null when the list is ready. For example, with three files and two unfinished, the
    /// message says "(2 to go)". With one unfinished file, the message names it and asks for the
    /// preview or the tick, whichever step is missing.
    /// </summary>
    public string? Problem()
    {
        if (entries.Count == 0) return "Add at least one file.";
        int outstanding = entries.Count(e => !e.Checked || !e.Previewed);
        if (outstanding == 0) return null;
        var first = entries.First(e => !e.Checked || !e.Previewed);
        return outstanding > 1
            ? $"Open Preview and check for each file, then tick Checked ({outstanding} to go)."
            : !first.Previewed
                ? $"Open Preview and check for {first.Name}, then tick Checked."
                : $"Tick Checked for {first.Name} once you're sure it's the right file.";
    }

    /// <summary>
    /// Each call builds a new list in entry order.
    /// </summary>
    public IReadOnlyList<DateTime?> CheckTimes => entries.Select(e => e.CheckedAt).ToList();
    public IReadOnlyList<DateTime?> PreviewTimes => entries.Select(e => e.PreviewedAt).ToList();
}
