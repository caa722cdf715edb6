/*
 * Saves one record to each of four encrypted stores under a user key and reads them back, checks
 * the files on disk carry the cipher prefix and no plain text, then opens the same files under a
 * different key. UserKeySecrets gets a Refusing fallback, so any use of it throws and fails the
 * test.
 */
using System.Security.Cryptography;
using ZensaVik.Contracts;
using ZensaVik.Core;

namespace ZensaVik.Tests.Core;

public class StoreTests
{
    /// <summary>A fallback store that is never meant to be reached once the user key is in.</summary>
    private sealed class Refusing : ISecretStore
    {
        public string ProtectForUser(string plain) => throw new InvalidOperationException("fallback used");
        public string UnprotectForUser(string stored) => throw new InvalidOperationException("fallback used");
    }

    [Fact]
    public void Stores_come_back_as_saved_through_the_user_key_and_are_moved_aside_under_another_key()
    {
        var folder = Path.Combine(Path.GetTempPath(), "zv-stores-" + Guid.NewGuid().ToString("N"));
        // A random 32-byte user key, unlocked before any store is made.
        var key = RandomNumberGenerator.GetBytes(32);
        var secrets = new UserKeySecrets(new Refusing());
        secrets.Unlock(key);
        try
        {
            var org = Guid.NewGuid();
            var pins = new PracticePinStore(Path.Combine(folder, "practice-pins.dat"), secrets);
            pins.Save(new PracticePin(org, "Hill Street Clinic", "fp", 3, new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc)));
            var recipients = new SavedRecipientStore(Path.Combine(folder, "saved-recipients.dat"), secrets);
            recipients.Remember(SavedRecipient.From("Ann Lee", "Hill Street Clinic", "ann@hill.example", "0412 345 678", DateTime.UtcNow)!);
            var kept = new KeptOriginalsStore(Path.Combine(folder, "kept-originals.dat"), secrets);
            kept.Add([new SentOriginal(@"C:\Scans\ann.pdf", 10, new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc))], DateTime.UtcNow);
            var log = new KeyLogStore(Path.Combine(folder, "key-log.dat"), secrets);
            // A state holding one entry at sequence 1, so it loads back with LastSeq 1.
            log.Save(KeyLogState.Empty with { Entries = [new KeyLogEntryDto(1, "listed", org, 3, "fp", 5, "aGFzaA")] });

            Assert.Equal("Hill Street Clinic", pins.Find(org)!.Name);
            Assert.Equal("ann@hill.example", Assert.Single(recipients.Load()).Email);
            Assert.Equal(@"C:\Scans\ann.pdf", Assert.Single(kept.Load()).File.Path);
            Assert.Equal(1, log.Load().LastSeq);
            // Hill appears in both the practice name and the email, so its absence shows those
            // fields are not stored as plain text.
            foreach (var file in Directory.GetFiles(folder))
            {
                var text = File.ReadAllText(file);
                Assert.StartsWith(UserKeyCipher.Prefix, text);
                Assert.DoesNotContain("Hill", text);
            }

            // Another person's key can't read them: each store starts empty and keeps the file aside.
            var other = new UserKeySecrets(new Refusing());
            // A different random key, again with Refusing behind it.
            other.Unlock(RandomNumberGenerator.GetBytes(32));
            Assert.Null(new PracticePinStore(Path.Combine(folder, "practice-pins.dat"), other).Find(org));
            Assert.Empty(new SavedRecipientStore(Path.Combine(folder, "saved-recipients.dat"), other).Load());
            Assert.Equal(0, new KeyLogStore(Path.Combine(folder, "key-log.dat"), other).Load().LastSeq);
            // Only the practice pins file is checked for the unreadable suffix.
            Assert.Contains(Directory.GetFiles(folder), f => f.Contains("practice-pins.dat" + SecretFile.UnreadableSuffix));
        }
        finally
        {
            // Runs even when an assertion fails, so the temporary folder is always removed.
            Directory.Delete(folder, true);
        }
    }
}
