using System.Buffers.Text;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZensaVik.Core;

namespace ZensaVik.Tests;

/// <summary>
/// A test's own licences: its key trusted through Licence.TestKeys, which only a test sets (by reflection, as the
/// field is internal), and licences signed with that key for a device, so a test begins behind the licence check.
/// </summary>
internal static class TestLicences
{
    public static void Trust(string kid, ECDsa key)
    {
        var field = typeof(Licence).GetField("TestKeys", BindingFlags.NonPublic | BindingFlags.Static)!;
        var table = (Dictionary<string, byte[]>?)field.GetValue(null) ?? [];
        table[kid] = key.ExportSubjectPublicKeyInfo();
        field.SetValue(null, table);
    }

    public static string Sign(ECDsa key, string kid, Guid deviceId, Guid org, byte[] devicePublicKey,
        string orgName = "Test Practice", bool sms = true, long maxFileBytes = 524288000L)
    {
        static string Part(object o) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(o));
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var signed = Part(new { alg = "ES256", typ = "zensavik-licence+jwt", kid }) + "." + Part(new
        {
            sub = deviceId, org, orgName, edition = "health", plan = "test", state = "active",
            features = new { core = true, sms, secureLinks = true, requests = true },
            limits = new { maxFileBytes }, ev = 1, iat = now, refreshAfter = now + 3600, exp = now + 86400,
            cnf = new { jkt = Licence.Thumbprint(devicePublicKey) },
        });
        return signed + "." + Base64Url.EncodeToString(key.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256));
    }
}
