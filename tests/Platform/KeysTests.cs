/*
 * Checks the Windows per-user secret store and the CNG device key. A protected secret differs from
 * its plain text, reads back unchanged, and reads as an empty string once damaged. The device key
 * is created once and then loaded by a second instance. A signature from that instance must verify
 * against the first instance's public key.
 */
using System.Security.Cryptography;
using System.Text;
using ZensaVik.Platform.Windows;

namespace ZensaVik.Tests.Platform;

public class KeysTests
{
    [Fact]
    public void A_secret_protected_for_this_user_reads_back_and_a_damaged_one_reads_empty()
    {
        var stored = WindowsPlatform.Secrets.ProtectForUser("mail password");
        Assert.NotEqual("mail password", stored);
        Assert.Equal("mail password", WindowsPlatform.Secrets.UnprotectForUser(stored));

        var damaged = Convert.FromBase64String(stored);
        // XOR with 1 flips the lowest bit of the middle byte of the protected blob.
        damaged[damaged.Length / 2] ^= 1;
        Assert.Equal("", WindowsPlatform.Secrets.UnprotectForUser(Convert.ToBase64String(damaged)));
    }

    [Fact]
    public void The_device_key_signs_so_its_public_key_verifies_and_is_the_same_key_after_a_reload()
    {
        var data = Encoding.UTF8.GetBytes("device token request");
        var info = new CngDeviceKeys().Ensure();
        // A separate instance shows the key is loaded from storage rather than held by the object
        // that created it.
        var reloaded = new CngDeviceKeys();
        var signature = reloaded.Sign(data);

        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(info.SigPublicKey, out _);
        Assert.True(key.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        Assert.Equal(info.SigPublicKey, reloaded.Current()!.SigPublicKey);
        // 64 bytes in IEEE P1363 form is r and s at 32 bytes each.
        Assert.Equal(64, signature.Length);
    }
}
