/*
 * Joins prefix, request ID, file ID, hash, result, timestamp and nonce with newlines; both GUIDs
 * use hyphenated form.
 */
namespace ZensaVik.Contracts;

public static class CollectedMessage
{
    public const string Prefix = "ZensaVik-collected-v1";

    public static string For(Guid requestId, Guid fileId, string sha256, string result, long ts, string nonce) =>
        $"{Prefix}\n{requestId:D}\n{fileId:D}\n{sha256}\n{result}\n{ts}\n{nonce}";
}
