/*
 * Joins prefix, staff key ID, device ID, timestamp and nonce with newlines; GUIDs in hyphenated
 * form.
 */
namespace ZensaVik.Contracts;

public static class StaffTokenMessage
{
    public const string Prefix = "ZensaVik-staff-v1";

    public static string For(Guid staffKeyId, Guid deviceId, long ts, string nonce) =>
        $"{Prefix}\n{staffKeyId:D}\n{deviceId:D}\n{ts}\n{nonce}";
}
