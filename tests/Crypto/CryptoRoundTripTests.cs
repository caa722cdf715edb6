using System.Security.Cryptography;
using System.Text;
using ZensaVik.Crypto;

namespace ZensaVik.Tests.Crypto;

public class CryptoRoundTripTests
{
    [Fact]
    public async Task Srf1_file_sealed_and_opened_again_and_a_changed_byte_is_refused()
    {
        var plain = RandomNumberGenerator.GetBytes(1024 * 1024 + 333);
        var key = RandomNumberGenerator.GetBytes(32);
        using var sealedFile = new MemoryStream();
        await Srf1.EncryptAsync(new MemoryStream(plain), plain.Length, key, sealedFile);
        Assert.Equal(Srf1.CiphertextLength(plain.Length), sealedFile.Length);

        using var opened = new MemoryStream();
        await Srf1.DecryptAsync(new MemoryStream(sealedFile.ToArray()), key, plain.Length, opened);
        Assert.Equal(plain, opened.ToArray());

        var changed = sealedFile.ToArray();
        changed[100] ^= 1;
        await Assert.ThrowsAnyAsync<CryptographicException>(() =>
            Srf1.DecryptAsync(new MemoryStream(changed), key, plain.Length, new MemoryStream()));
    }

    [Fact]
    public void Delivery_sealed_to_a_staff_key_opens_only_with_that_key()
    {
        using var staff = ECDiffieHellman.Create();
        using var other = ECDiffieHellman.Create();
        var keyHash = RandomNumberGenerator.GetBytes(32);
        var packageKey = RandomNumberGenerator.GetBytes(32);
        var publicId = Ids.NewRequestPublicId();
        var staffKeyId = Guid.NewGuid().ToString("D");
        var requesterKeyId = Guid.NewGuid().ToString("D");

        var d = DeliveryKeys.Seal(keyHash, packageKey, publicId, staffKeyId, staff.ExportSubjectPublicKeyInfo(), requesterKeyId);
        var (openedHash, openedKey) = DeliveryKeys.Open(new EcdhKeyAgreement(staff), staffKeyId, publicId, requesterKeyId, d);
        Assert.Equal(keyHash, openedHash);
        Assert.Equal(packageKey, openedKey);

        Assert.ThrowsAny<CryptographicException>(() =>
            DeliveryKeys.Open(new EcdhKeyAgreement(other), staffKeyId, publicId, requesterKeyId, d));
    }

    [Fact]
    public void Practice_key_locked_with_a_passphrase_unlocks_with_it_and_refuses_another()
    {
        var org = Guid.NewGuid();
        var passphrase = PracticeKeys.NewPassphrase();
        Assert.Null(PracticeKeys.Problem(passphrase));
        var (key, locked) = PracticeKeys.Create(passphrase, org, 1);
        Assert.Equal(91, locked.PublicKey.Length);

        using var unlocked = PracticeKeys.Unlock(locked, passphrase.ToUpperInvariant().Replace(" ", "  - "), org, 1);
        Assert.Equal(key.ExportSubjectPublicKeyInfo(), unlocked.ExportSubjectPublicKeyInfo());

        string other;
        do other = PracticeKeys.NewPassphrase(); while (other == passphrase);
        Assert.Throws<PracticeKeyException>(() => PracticeKeys.Unlock(locked, other, org, 1));
        Assert.Throws<PracticeKeyException>(() => PracticeKeys.Unlock(locked, passphrase, Guid.NewGuid(), 1));
        Assert.NotNull(PracticeKeys.Problem("not a passphrase at all"));
    }

    [Fact]
    public void Practice_vouch_verifies_and_fails_on_a_changed_byte()
    {
        var org = Guid.NewGuid();
        var (key, locked) = PracticeKeys.Create(PracticeKeys.NewPassphrase(), org, 1);
        var staffKeyId = Guid.NewGuid();
        var (enc, sigKey) = (RandomNumberGenerator.GetBytes(91), RandomNumberGenerator.GetBytes(91));
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var sig = PracticeKeys.Vouch(key, org, 1, staffKeyId, enc, sigKey, ts);
        Assert.Equal(64, sig.Length);
        Assert.True(PracticeKeys.VerifyVouch(locked.PublicKey, org, 1, staffKeyId, enc, sigKey, ts, sig));
        sig[5] ^= 1;
        Assert.False(PracticeKeys.VerifyVouch(locked.PublicKey, org, 1, staffKeyId, enc, sigKey, ts, sig));
    }

    [Fact]
    public void Request_package_round_trip_and_a_changed_byte_fails_the_tag()
    {
        var packageKey = RandomNumberGenerator.GetBytes(32);
        var publicId = Ids.NewRequestPublicId();
        var content = new PackageContent(1, [new PackageFile("form.pdf", "application/pdf", Convert.ToBase64String(Encoding.UTF8.GetBytes("%PDF-1.4")))]);
        var enc = RequestPackage.Encrypt(packageKey, publicId, RequestPackage.ContentJson(content));

        var back = RequestPackage.Decrypt(packageKey, publicId, enc);
        Assert.Equal("form.pdf", Assert.Single(back.Files).Name);
        Assert.Equal(content.Files[0].Data, back.Files[0].Data);

        enc[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => RequestPackage.Decrypt(packageKey, publicId, enc));
    }

    [Fact]
    public void Key_hash_matches_its_inputs_and_not_a_changed_key()
    {
        using var staff = ECDiffieHellman.Create();
        var spki = staff.ExportSubjectPublicKeyInfo();
        var publicId = Ids.NewRequestPublicId();
        var keyId = Guid.NewGuid().ToString("D");
        var hash = KeyHash.Compute(publicId, keyId, spki);
        Assert.True(KeyHash.Matches(hash, publicId, keyId, spki));
        spki[^1] ^= 1;
        Assert.False(KeyHash.Matches(hash, publicId, keyId, spki));
    }
}
