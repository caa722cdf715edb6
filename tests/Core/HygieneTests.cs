/*
 * Checks the clean-up rules for sent originals and leftover files, using an in-memory disk and a
 * temporary folder tree. The first test plans offers for a batch of sent originals with
 * OriginalFiles.Plan, removes the ticked ones with OriginalFiles.Remove and checks the wording of
 * OriginalFiles.Summary. The second test builds received and records folders on disk, asks
 * DataHygiene.Find what can be cleaned up, deletes the chosen items with DataHygiene.CleanUp and
 * checks its summary.
 */
using ZensaVik.Core;

namespace ZensaVik.Tests.Core;

public class HygieneTests
{
    /// <summary>What the file system says about originals on a Windows PC, held in memory.</summary>
    private sealed class Disk : IOriginalFileSystem, IOriginalDeleter
    {
        /// <summary>
        /// Both interfaces read from these two sets, so a delete made through Delete shows in later
        /// Stat calls. Paths compare ignoring case, as Windows paths do.
        /// </summary>
        public readonly Dictionary<string, (long, DateTime)> Files = new(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> Open = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Gives null for any path not in Files, and otherwise the stored size and modification
        /// time.
        /// </summary>
        public (long Size, DateTime Modification)? Stat(string path) => Files.TryGetValue(path, out var f) ? f : null;
        public DriveKind Drive(string path) => DriveKind.Local;
        public FileLock Lock(string path) => Open.Contains(path) ? FileLock.InUse : FileLock.Free;
        /// <summary>
        /// Reports a delete only when the path was in Files, and removes it so later checks of
        /// Files see it gone.
        /// </summary>
        public DeleteOutcome Delete(string path) => new(Files.Remove(path), null);
    }

    /// <summary>
    /// Every sent original and its disk entry share this time, so in these tests only a size
    /// difference sets a file apart from what was sent.
    /// </summary>
    private static readonly DateTime Written = new(2026, 3, 1, 8, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void Originals_are_deleted_only_when_offered_ticked_unchanged_and_not_open()
    {
        var disk = new Disk();
        // Records the file on the disk and returns a matching SentOriginal, so by default each
        // file is unchanged since it was sent.
        SentOriginal Sent(string path, long size = 10) { disk.Files[path] = (size, Written); return new(path, size, Written); }
        var ok = Sent(@"C:\Scans\a.pdf");
        var changed = Sent(@"C:\Scans\b.pdf");
        // Grows b.pdf from 10 to 11 bytes after sending, so Plan marks it Changed.
        disk.Files[changed.Path] = (11, Written);
        var open = Sent(@"C:\Scans\c.pdf");
        // c.pdf is only held open: Plan still offers it, and Remove is the step that keeps it.
        disk.Open.Add(open.Path);
        var unticked = Sent(@"C:\Scans\d.pdf");
        // This path is never added to the disk, and it is a UNC share path.
        var share = new SentOriginal(@"\\srv\share\e.pdf", 10, Written);
        // Lies under C:\ZensaVik, the folder given to Plan as the program's own, so it gets no
        // offer.
        var own = Sent(@"C:\ZensaVik\Received\f.pdf");

        // ok is passed twice yet gives one offer, and own gives none, so seven inputs become five
        // offers in input order.
        var offers = OriginalFiles.Plan([ok, changed, open, unticked, share, own, ok], [@"C:\ZensaVik"], disk);
        Assert.Equal(["a.pdf", "b.pdf", "c.pdf", "d.pdf", "e.pdf"], offers.Select(o => o.Name));
        Assert.Equal([OriginalState.Offered, OriginalState.Changed, OriginalState.Offered, OriginalState.Offered, OriginalState.NetworkDrive],
            offers.Select(o => o.State));

        // d.pdf is left unticked, so of the five offers only a.pdf passes every check: b changed,
        // c is open, d unticked, e on a network drive.
        var ticked = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ok.Path, changed.Path, open.Path, share.Path };
        var results = OriginalFiles.Remove(offers, ticked, disk, disk);
        // One result per offer, in offer order.
        Assert.Equal([true, false, false, false, false], results.Select(r => r.Deleted));
        Assert.False(disk.Files.ContainsKey(ok.Path));
        Assert.True(disk.Files.ContainsKey(open.Path) && disk.Files.ContainsKey(unticked.Path));
        Assert.Equal("Deleted 1 of 5 for good (4 kept: 1 changed since it was sent, 1 open in another program, 1 not ticked, 1 on a network drive).",
            OriginalFiles.Summary(results));
    }

    [Fact]
    public void Clean_up_offers_finished_transfers_and_unclaimed_received_files_and_deletes_what_was_chosen()
    {
        var root = Path.Combine(Path.GetTempPath(), "zv-hygiene-" + Guid.NewGuid().ToString("N"));
        var folders = new HygieneFolders(Path.Combine(root, "Received"), Path.Combine(root, "Records"));
        // Creates the parent folder, writes a one-character file and returns the path, so each
        // path below exists on disk.
        string Put(string path) { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, "x"); return path; }
        try
        {
            // Each transfer gets a consent PDF under Records and one records file under Received,
            // both written through Put.
            RecordsTransferLocal Transfer(string name, string consent, string records) =>
                new(Guid.NewGuid(), null, name, "Lee", "1980-01-01", Guid.NewGuid(), "Dr Who", "123", "Old Practice", "old@x.example",
                    Written, ConsentPdfPath: Put(consent), RecordsFiles: [new RecordsReceivedLocal(Put(records), "r.pdf", 1, "00", Written)]);
            // Only done's TransferId goes into the finished set passed to Find, so open stays
            // unfinished.
            var done = Transfer("Ann", Path.Combine(folders.Records, "ann", "consent.pdf"), Path.Combine(folders.Received, "ann", "r.pdf"));
            var open = Transfer("Bob", Path.Combine(folders.Records, "bob", "consent.pdf"), Path.Combine(folders.Received, "bob", "r.pdf"));
            var stray = Put(Path.Combine(folders.Received, "stray.pdf"));
            var disk = new Disk();
            // The disk holds gone-since.pdf at 5 bytes while its kept record says 10; Find reports
            // it in Stale rather than as an item.
            disk.Files[@"C:\Scans\gone-since.pdf"] = (5, Written);
            var kept = new List<KeptOriginal>
            {
                new(new SentOriginal(@"C:\Scans\a.pdf", 10, Written), Written),
                new(new SentOriginal(@"C:\Scans\gone-since.pdf", 10, Written), Written),
            };
            // a.pdf is on disk at the recorded 10 bytes, so it matches its kept record and is
            // offered.
            disk.Files[@"C:\Scans\a.pdf"] = (10, Written);

            var scan = DataHygiene.Find(folders, [done, open], new HashSet<Guid> { done.TransferId }, kept, disk, []);
            // The finished transfer is named by first and last name, and the unclaimed received
            // file by its file name; the unfinished transfer and its files don't appear.
            Assert.Equal([(HygieneKind.Transfer, "Ann Lee"), (HygieneKind.Received, "stray.pdf"), (HygieneKind.Original, "a.pdf")],
                scan.Items.Select(i => (i.Kind, i.Name)).OrderBy(i => i.Kind).ToList());
            // The transfer item carries both its consent PDF and its records file.
            Assert.Equal(2, scan.Items.Single(i => i.Kind == HygieneKind.Transfer).Paths.Count);
            Assert.Equal(@"C:\Scans\gone-since.pdf", Assert.Single(scan.Stale).Path);

            // Cleans up all items except the transfer, so the transfer's files stay on disk.
            var outcomes = DataHygiene.CleanUp(scan.Items.Where(i => i.Kind != HygieneKind.Transfer).ToList(), folders, _ => null, disk, disk);
            Assert.All(outcomes, o => Assert.True(o.Removed));
            Assert.False(File.Exists(stray));
            Assert.False(disk.Files.ContainsKey(@"C:\Scans\a.pdf"));
            // Bob's records file survives because the unfinished transfer was never an item.
            Assert.True(File.Exists(open.RecordsFiles![0].Path));
            Assert.Equal("Deleted 2 files.", DataHygiene.Summary(outcomes));
        }
        finally
        {
            // Runs even when an assertion fails, so the temporary tree is always removed.
            Directory.Delete(root, true);
        }
    }
}
