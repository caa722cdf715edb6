/*
 * Holds the licence-signing public keys as base64 SubjectPublicKeyInfo, looked up by key id.
 */
namespace ZensaVik.Core;

// The public keys that sign licences, by key id. Only the public half ships in
// this binary: what is needed to trust a licence, not to issue one.
//
// Older keys stay here: a licence already out there must still verify after a
// rotation. Every key listed is accepted.
// An empty value keeps a kid out of service.
static class LicenceKeys
{
    /// <summary>
    /// Licence.KeyFor decodes each value and imports it as an ECDsa public key. Adding an id makes
    /// licences signed under it verify. Clearing a value makes them fail as signed by an unknown
    /// key.
    /// </summary>
    public static readonly Dictionary<string, string> All = new()
    {
        ["lic-2026-1"] = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEwNFNvFxGYwHgrpvLvqE0XH2x94md4mjGKFFW/mGb/Wr0OX2UaphopODDbQLhdh8QKb4lRWLXNISALnCBDNT7GQ==",
        ["lic-2027-1"] = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEiC8IhH81lhT+CRLJM+YIpg5QXRULEOynkmeW6fNNx9riJxb4t4zJ4RnUrJu0Cp53VZ3/G8qmGVKJPCo3VMzWhg==",
        ["lic-2028-1"] = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAECw1MRq/PGJ6DvZwugGkUTYMd4I7Yygmso5tQZ9eNSTNlqS3QfYygC7ydRZO0n/g1ukZkSznUMhXIc9b5bB4O6w==",
    };
}
