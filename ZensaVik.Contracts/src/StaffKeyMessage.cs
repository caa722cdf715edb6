/*
 * Joins the version prefix, device ID, both hashes, timestamp and nonce with newlines, in fixed
 * order.
 */
namespace ZensaVik.Contracts;

public static class StaffKeyMessage
{
    public const string Prefix = "ZensaVik-staffkey-v1";

    public static string For(Guid deviceId, string accountHash, string keysHash, long ts, string nonce) =>
        $"{Prefix}\n{deviceId:D}\n{accountHash}\n{keysHash}\n{ts}\n{nonce}";
}
