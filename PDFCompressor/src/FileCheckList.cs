/*
 * Shows files waiting to be sent as a vertical, scrollable list of rows, each with a preview
 * button, a tick and a remove button. The list keeps its tick state in Checks, keyed by file path,
 * and repaints a row from it through Sync after each change. A row never acts on its own clicks:
 * preview and remove go out as events to the owner, which must call MarkPreviewed or Remove
 * itself. Ticks are stamped with the file's current size and write time through Stat, and they are
 * cleared when SetSubject receives a different key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ZensaVik.Core;

namespace PDFCompressor
{
    /// <summary>
    /// Files to send, one row each, in the order added; scroll to see all of them. Every row has
    /// a Preview button and a Checked tick, which stays disabled until that one file has been opened
    /// in the preview.
    /// </summary>
    internal sealed class FileCheckList : FlowLayoutPanel
    {
        /// <summary>
        /// Raised with the row's file when its remove button is clicked; the row stays in place
        /// until a handler calls Remove.
        /// </summary>
        public event Action<AddedFile>? RemoveRequested;
        /// <summary>
        /// Raised when a row's preview button is clicked; the tick is only enabled once a handler
        /// calls MarkPreviewed for that file.
        /// </summary>
        public event Action<AddedFile>? PreviewRequested;
        /// <summary>
        /// Raised after a tick, preview mark, subject change or recheck that cleared something;
        /// Remove and Clear do not raise it.
        /// </summary>
        public event Action? CheckedChanged;

        public FileChecklist Checks { get; } = new();

        /// <summary>Which send these ticks belong to; changing it starts over.</summary>
        private string? subjectKey;
        private readonly List<FileRow> rows = new();

        public FileCheckList()
        {
            // TopDown with no wrapping stacks the rows in one column, and AutoScroll adds a
            // scrollbar once they overflow.
            FlowDirection = FlowDirection.TopDown;
            WrapContents = false;
            AutoScroll = true;
            BackColor = System.Drawing.Color.White;
        }

        public IEnumerable<AddedFile> Files => rows.Select(r => r.File);
        public int Count => rows.Count;

        /// <summary>Every file is confirmed with its own tick.</summary>
        public bool AllChecked => Checks.AllChecked;

        public int RowHeight => 80;

        public void Add(AddedFile f)
        {
            // The path goes to Checks before the duplicate test, so re-adding a known path still
            // passes its new size and write time there.
            Checks.Add(f.FilePath, f.Bytes, f.LastWriteUtc);
            // Paths match case-insensitively, so a path added again with different letter case
            // updates the existing row rather than adding a second one.
            var existing = rows.FirstOrDefault(r => string.Equals(r.File.FilePath, f.FilePath, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                existing.SetFile(f);
                Sync(existing);
                return;
            }
            // Leaves room for the scrollbar plus 4 pixels, then divides by 1.15; for example, with
            // a client width of 800 and a 17-pixel scrollbar, the width is (800 − 17 − 4) / 1.15 =
            // 677. FileRow then raises any width below 560 to 560.
            var width = (int)((ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4) / 1.15f);
            var row = new FileRow(this, f, width);
            Ui.Enlarge(row);
            rows.Add(row);
            Controls.Add(row);
            Sync(row);
        }

        public void Remove(AddedFile f)
        {
            // The row is found by instance, not by path, so after Add has swapped in a newer
            // AddedFile, only that newer instance removes the row.
            var row = rows.FirstOrDefault(r => ReferenceEquals(r.File, f));
            if (row is null)
            {
                return;
            }
            Checks.Remove(f.FilePath);
            rows.Remove(row);
            Controls.Remove(row);
            row.Dispose();
        }

        public void Clear()
        {
            foreach (var row in rows)
            {
                Controls.Remove(row);
                row.Dispose();
            }
            rows.Clear();
            Checks.Clear();
            // Resetting the key means the next SetSubject call stores its key without clearing
            // anything.
            subjectKey = null;
        }

        /// <summary>A different subject clears the ticks.</summary>
        public void SetSubject(string? key)
        {
            // The ticks are cleared only when an earlier key was set and differs. Going from null
            // to "A" keeps them, going from "A" to "B" clears them, and going from "A" to null
            // also clears them.
            if (subjectKey is not null && !string.Equals(subjectKey, key, StringComparison.Ordinal))
            {
                ClearChecks();
            }
            subjectKey = key;
        }

        /// <summary>Clears every tick and raises CheckedChanged.</summary>
        public void ClearChecks()
        {
            Checks.ClearChecks();
            SyncAll();
            CheckedChanged?.Invoke();
        }

        /// <summary>
        /// Re-examines every ticked file against what is on disk now. Files that changed lose their
        /// tick and their names are returned.
        /// </summary>
        public IReadOnlyList<string> Recheck()
        {
            // SyncAll runs even when nothing was cleared, but the event fires only when at least
            // one entry was.
            var cleared = Checks.Recheck(Stat);
            SyncAll();
            if (cleared.Count > 0)
            {
                CheckedChanged?.Invoke();
            }
            return cleared.Select(c => c.Name).ToList();
        }

        /// <summary>Records that a person has opened this file in the preview.</summary>
        public void MarkPreviewed(AddedFile f)
        {
            // When the file can't be read, Stat returns null, and the preview mark is then
            // recorded with a null size and write time.
            var now = Stat(f.FilePath);
            Checks.MarkPreviewed(f.FilePath, DateTime.Now, now?.size, now?.modified);
            var row = rows.FirstOrDefault(r => ReferenceEquals(r.File, f));
            if (row is not null)
            {
                Sync(row);
            }
            CheckedChanged?.Invoke();
        }

        /// <summary>Size and last-write time together, or null when the file can't be read.</summary>
        internal static (long size, DateTime modified)? Stat(string path)
        {
            try
            {
                var info = new System.IO.FileInfo(path);
                // A missing file gives null, the same as an unreadable one; any exception type not
                // listed below still propagates to the caller.
                return info.Exists ? (info.Length, info.LastWriteTimeUtc) : null;
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Records the tick for this one file together with its current size and last-write time.
        /// </summary>
        internal void Ticked(FileRow row)
        {
            var now = Stat(row.File.FilePath);
            // Reads Tick.Checked after the user has toggled it. Show changes Tick.Checked with the
            // row's setting flag raised, so programmatic updates never reach this method.
            Checks.SetChecked(row.File.FilePath, row.Tick.Checked, DateTime.Now, now?.size, now?.modified);
            Sync(row);
            CheckedChanged?.Invoke();
        }

        private void SyncAll()
        {
            foreach (var row in rows)
            {
                Sync(row);
            }
        }

        private void Sync(FileRow row)
        {
            var entry = Checks.Find(row.File.FilePath);
            // A path that Checks has no entry for is shown as not previewed and not ticked.
            row.Show(entry?.Previewed ?? false, entry?.Checked ?? false);
        }

        internal void Preview(FileRow row) => PreviewRequested?.Invoke(row.File);
        internal void RemoveRow(FileRow row) => RemoveRequested?.Invoke(row.File);
    }

    /// <summary>One file to send, with its Preview button, Checked tick and remove button.</summary>
    internal sealed class FileRow : Card
    {
        public const int Height100 = 64;

        public AddedFile File { get; private set; }
        public BigTick Tick { get; } = new();

        private readonly Label icon = new();
        private readonly Label name = new();
        private readonly Label detail = new();
        private readonly Button preview = new();
        private readonly Button remove = new();
        private bool setting;
        private static readonly ToolTip Tips = new();

        public FileRow(FileCheckList owner, AddedFile f, int width)
        {
            // Each row is at least 560 pixels wide and a fixed 64 high; the controls below are
            // laid out from right to left using this width.
            Size = new System.Drawing.Size(Math.Max(560, width), Height100);
            Margin = new Padding(0, 0, 0, 6);
            Fill = System.Drawing.Color.White;
            Radius = 8;

            icon.SetBounds(10, 12, 40, 40);
            icon.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            icon.Font = Look.Icons(15);
            const int removeW = 38;
            // With a width of 677, the remove button starts at 629 and the tick at 517. Preview
            // then starts at 339, which leaves name and detail 269 pixels wide. At the 560 minimum
            // these become 512, 400, 222 and 152.
            var removeX = Width - 10 - removeW;
            var tickX = removeX - 8 - 104;
            var previewW = tickX - 10 - 168;
            name.SetBounds(60, 12, previewW - 60 - 10, 22);
            name.AutoEllipsis = true;
            name.UseMnemonic = false;
            name.Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold);
            name.ForeColor = Look.Ink;
            detail.SetBounds(60, 34, previewW - 60 - 10, 20);
            detail.AutoEllipsis = true;
            detail.ForeColor = Look.Slate;
            preview.Text = "Preview and check";
            preview.SetBounds(previewW, 12, 168, 40);
            preview.Font = new System.Drawing.Font("Segoe UI", 10.5f, System.Drawing.FontStyle.Bold);
            preview.FlatStyle = FlatStyle.Flat;
            preview.BackColor = Look.Accent;
            preview.ForeColor = System.Drawing.Color.White;
            preview.FlatAppearance.BorderSize = 0;
            preview.Cursor = Cursors.Hand;
            Tick.Text = "Checked";
            Tick.Font = new System.Drawing.Font("Segoe UI", 10.5f, System.Drawing.FontStyle.Bold);
            Tick.SetBounds(tickX, 18, 104, 30);
            remove.Text = "\uE711";
            remove.Font = Look.Icons(9);
            remove.SetBounds(removeX, 16, removeW, 32);
            remove.FlatStyle = FlatStyle.Flat;
            remove.FlatAppearance.BorderSize = 0;
            remove.ForeColor = Look.Slate;
            remove.BackColor = System.Drawing.Color.White;
            remove.AccessibleName = "Remove";
            remove.Cursor = Cursors.Hand;
            Tips.SetToolTip(remove, "Remove");
            Controls.AddRange(new Control[] { icon, name, detail, preview, Tick, remove });

            preview.Click += (_, _) => owner.Preview(this);
            remove.Click += (_, _) => owner.RemoveRow(this);
            // Without the setting guard, every Show call that changes Checked would record a new
            // tick with a fresh time and run Sync again.
            Tick.CheckedChanged += (_, _) => { if (!setting) owner.Ticked(this); };
            SetFile(f);
        }

        public void SetFile(AddedFile f)
        {
            File = f;
            // Pdf and Office use the same glyph in different colours, and any other kind falls
            // back to the slate and soft colours.
            var (glyph, ink, tint) = f.Check.Kind switch
            {
                FileKind.Pdf => ("\uE8A5", System.Drawing.Color.FromArgb(180, 35, 24), System.Drawing.Color.FromArgb(253, 236, 236)),
                FileKind.Image => ("\uE8B9", Look.Accent, Look.AccentTint),
                FileKind.Office => ("\uE8A5", System.Drawing.Color.FromArgb(43, 79, 168), System.Drawing.Color.FromArgb(232, 238, 251)),
                _ => ("\uE7B8", Look.Slate, Look.Soft),
            };
            icon.Text = glyph;
            icon.ForeColor = ink;
            icon.BackColor = tint;
            name.Text = System.IO.Path.GetFileName(f.FilePath);
            detail.Text = f.Check.Description + "  ·  " + Sizes.MB(f.Bytes) + "  ·  encrypted on this PC";
            preview.AccessibleName = "Preview and check " + name.Text;
            Tick.AccessibleName = "Checked: " + name.Text;
        }

        /// <summary>Previewed enables the Checked tick; ticking it is the person's separate answer.</summary>
        public void Show(bool previewed, bool ticked)
        {
            setting = true;
            // The finally block resets the flag even if setting Enabled or Checked throws, so
            // later user clicks are still recorded.
            try { Tick.Enabled = previewed; Tick.Checked = ticked; }
            finally { setting = false; }
            Tips.SetToolTip(Tick, previewed ? "Tick once you're sure this is the right file." : "Open Preview and check first.");
            // Once the file is previewed, the preview button changes from filled accent to white
            // with an accent border.
            preview.BackColor = previewed ? System.Drawing.Color.White : Look.Accent;
            preview.ForeColor = previewed ? Look.Accent : System.Drawing.Color.White;
            preview.FlatAppearance.BorderSize = previewed ? 1 : 0;
            preview.FlatAppearance.BorderColor = Look.Accent;
            // The card border shows the tick state regardless of whether the file was previewed.
            Border = ticked ? Look.Good : Look.Line;
            Invalidate();
        }
    }
}
