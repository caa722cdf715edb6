/*
 * Checks how a signed licence is read, how secure links are blocked, and how the key log is
 * extended. Sign builds a compact JWS by hand, a base64url header and payload joined by a dot and
 * ES256-signed with Signer, so each test sets its own issue and expiry times and device
 * thumbprint. The key log test chains entry hashes from KeyLog.Start and signs a head over the
 * last hash, then changes one piece at a time to get each refusal.
 */
using System.Buffers.Text;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using ZensaVik.Contracts;
using ZensaVik.Core;
using ZensaVik.Crypto;

// Tests set static seams (Licence.TestKeys, CloudClient.Clock): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZensaVik.Tests.Core;

public class LicenceTests
{
    /// <summary>
    /// The kid under which the test key is trusted; licence headers and key log heads both name it.
    /// </summary>
    private const string Kid = "core-test";
    /// <summary>
    /// The static initializer trusts the key before Signer is first read, so every licence or head
    /// signed with it is accepted.
    /// </summary>
    private static readonly ECDsa Signer = TrustTestKey();
    /// <summary>
    /// A fixed instant, so dates in every test are reproducible.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 9, 0, 0, TimeSpan.Zero);

    /// <summary>Puts this test's own public key in Licence.TestKeys, which only a test sets.</summary>
    private static ECDsa TrustTestKey()
    {
        var signer = ECDsa.Create();
        TestLicences.Trust(Kid, signer);
        return signer;
    }

    /// <summary>
    /// Base64url of the UTF-8 JSON, without padding, as JWS parts are written.
    /// </summary>
    private static string B64(string json) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(json));

    /// <summary>
    /// refreshAfter is set a day after issue, and cnf.jkt binds the licence to the device through
    /// the thumbprint of its public key.
    /// </summary>
    internal static string Sign(byte[] deviceSpki, DateTimeOffset issued, DateTimeOffset expires)
    {
        var head = B64($"{{\"alg\":\"ES256\",\"typ\":\"zensavik-licence+jwt\",\"kid\":\"{Kid}\"}}");
        var body = B64($"{{\"sub\":\"{Guid.NewGuid()}\",\"org\":\"{Guid.NewGuid()}\",\"orgName\":\"Main Street Medical\",\"edition\":\"health\"," +
            $"\"plan\":\"standard\",\"state\":\"active\",\"features\":{{\"core\":true,\"secureLinks\":true,\"sms\":true}}," +
            $"\"limits\":{{\"maxFileBytes\":1000}},\"iat\":{issued.ToUnixTimeSeconds()},\"refreshAfter\":{issued.AddDays(1).ToUnixTimeSeconds()}," +
            $"\"exp\":{expires.ToUnixTimeSeconds()},\"cnf\":{{\"jkt\":\"{Licence.Thumbprint(deviceSpki)}\"}}}}");
        // The signature covers the ASCII header.payload text; ECDsa.SignData returns r and s
        // concatenated by default, the form ES256 uses.
        return head + "." + body + "." + Base64Url.EncodeToString(Signer.SignData(Encoding.ASCII.GetBytes(head + "." + body), HashAlgorithmName.SHA256));
    }

    [Fact]
    public void Licence_is_read_only_for_this_device_within_its_dates_and_with_the_clock_not_set_back()
    {
        using var device = ECDsa.Create();
        using var other = ECDsa.Create();
        var mine = device.ExportSubjectPublicKeyInfo();
        // Issued a day before Now and expiring 30 days after it.
        var jws = Sign(mine, Now.AddDays(-1), Now.AddDays(30));

        // The third argument is the latest time already seen and the fourth the current time; on
        // success problem comes back empty.
        var good = Licence.Read(jws, mine, Now.AddDays(-1), Now, out var problem);
        Assert.Equal("", problem);
        Assert.True(good!.Core && good.SecureLinks && good.Sms);
        Assert.Equal(1000, good.MaxFileBytes);

        // This licence expired a day before Now.
        Assert.Null(Licence.Read(Sign(mine, Now.AddDays(-40), Now.AddDays(-1)), mine, DateTimeOffset.MinValue, Now, out problem));
        Assert.Equal("it has expired", problem);
        // A different device key gives a different thumbprint from the one in cnf.jkt.
        Assert.Null(Licence.Read(jws, other.ExportSubjectPublicKeyInfo(), DateTimeOffset.MinValue, Now, out problem));
        Assert.Equal("it was issued to another computer", problem);
        // A newer licence was already seen: a clock set back a day is refused.
        Assert.Null(Licence.Read(jws, mine, Now, Now.AddDays(-1), out problem));
        // With Now already seen and the clock at Now minus a day, the refusal reads the same as an
        // expiry.
        Assert.Equal("it has expired", problem);
        // One changed character in the payload breaks the signature.
        var parts = jws.Split('.');
        // Re-encodes the payload with the plan changed but keeps the original header and
        // signature.
        var tampered = parts[0] + "." + B64(Encoding.UTF8.GetString(Base64Url.DecodeFromChars(parts[1])).Replace("standard", "premium")) + "." + parts[2];
        Assert.Null(Licence.Read(tampered, mine, DateTimeOffset.MinValue, Now, out problem));
        Assert.Equal("the signature doesn't match", problem);
    }

    [Fact]
    public void Secure_links_are_blocked_with_the_one_fix_that_applies()
    {
        // Builds a Licence directly, with no signature, varying only the core and secure-links
        // features, the state and the days left.
        Licence L(bool core = true, bool links = true, string state = "active", int days = 30) =>
            new("", Guid.NewGuid(), Guid.NewGuid(), "Practice", "health", "standard", state, null, core, false, links, false, 0, 1,
                Now.AddDays(-1), Now, Now.AddDays(days));

        // An active licence with both features and time left gives no block.
        Assert.Null(SecureLinks.Block(L(), Now));
        // A retired PC must activate again even though its licence is valid.
        Assert.Equal(LinkFix.Activate, SecureLinks.Block(L(), Now, retired: true)!.Fix);
        // An expired licence and a missing licence on an activated PC both ask to connect; a PC
        // never activated is told to activate.
        Assert.Equal(LinkFix.Connect, SecureLinks.Block(L(days: -1), Now)!.Fix);
        Assert.Equal(LinkFix.Connect, SecureLinks.Block(null, Now, activated: true)!.Fix);
        Assert.Equal(LinkFix.Activate, SecureLinks.Block(null, Now, activated: false)!.Fix);
        // With the core feature off, a closed state points to support and an unpaid one to
        // renewal.
        Assert.Equal(LinkFix.Support, SecureLinks.Block(L(core: false, state: "closed"), Now)!.Fix);
        Assert.Equal(LinkFix.Renew, SecureLinks.Block(L(core: false, state: "unpaid"), Now)!.Fix);
        // Core on but secure links off asks for an upgrade.
        Assert.Equal(LinkFix.Upgrade, SecureLinks.Block(L(links: false), Now)!.Fix);
    }

    [Fact]
    public void Key_log_takes_in_only_entries_that_chain_under_a_head_a_licence_key_signed()
    {
        var org = Guid.NewGuid();
        var entries = new List<KeyLogEntryDto>();
        var hash = KeyLog.Start;
        for (var seq = 1; seq <= 2; seq++)
        {
            var fp = "fp" + seq;
            // Each hash covers the entry's fields and the previous hash, starting from
            // KeyLog.Start, so entry 2's hash depends on entry 1.
            hash = KeyLog.EntryHash(seq, KeyLog.Listed, org, seq, fp, 100 + seq, hash);
            entries.Add(new KeyLogEntryDto(seq, KeyLog.Listed, org, seq, fp, 100 + seq, Base64Url.EncodeToString(hash)));
        }
        // Signs KeyLog.HeadMessage for the sequence and hash with the given key, naming this
        // test's kid.
        KeyLogHead Head(long seq, byte[] h, ECDsa key) => new(seq, Base64Url.EncodeToString(h), Kid,
            Base64Url.EncodeToString(key.SignData(Encoding.UTF8.GetBytes(KeyLog.HeadMessage(seq, h)), HashAlgorithmName.SHA256)));

        // Licence.VerifyKeyLogHead checks the head's signature against the trusted keys.
        var log = KeyLogState.Empty.Extend(new KeyLogPage(entries, Head(2, hash, Signer), false), Licence.VerifyKeyLogHead);
        Assert.Null(log.Problem);
        Assert.Equal(2, log.LastSeq);
        // Entry 2 lists fp2 under the value 2, so fp2 matches and fp1, listed under 1, does not.
        Assert.True(log.IsListed(org, 2, "fp2"));
        Assert.False(log.IsListed(org, 2, "fp1"));

        var altered = entries.Select(e => e.Seq == 2 ? e with { Fingerprint = "other" } : e).ToList();
        // The head still signs the original last hash, so a changed fingerprint breaks the chain.
        Assert.Equal("chain", KeyLogState.Empty.Extend(new KeyLogPage(altered, Head(2, hash, Signer), false), Licence.VerifyKeyLogHead).Problem);
        using var stranger = ECDsa.Create();
        // A correct chain under a head signed by an untrusted key is refused for its signature.
        Assert.Equal("signature", KeyLogState.Empty.Extend(new KeyLogPage(entries, Head(2, hash, stranger), false), Licence.VerifyKeyLogHead).Problem);
        // A head at sequence 1 offered to a log already at 2 is refused as rewound.
        Assert.Equal("rewound", log.Extend(new KeyLogPage([], Head(1, KeyLog.Start, Signer), false), Licence.VerifyKeyLogHead).Problem);
        // A refused log takes in nothing more.
        var refused = log.Refuse("not_ours", 2);
        // Extend returns the refused state unchanged, even for a page that would otherwise be
        // accepted.
        Assert.Same(refused, refused.Extend(new KeyLogPage(entries, Head(2, hash, Signer), false), Licence.VerifyKeyLogHead));
    }
}
