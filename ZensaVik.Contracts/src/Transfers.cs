/*
 * Shared transfer vocabulary: channels for delivering a code, the size cap on a request package,
 * and transfer states.
 */
namespace ZensaVik.Contracts;

public static class CodeChannels
{
    public const string Sms = "sms";
    public const string Phone = "phone";
}

public static class RequestPackages
{
    /// <summary>
    /// 2 * 1024 * 1024 is 2,097,152 bytes, that is 2 MB.
    /// </summary>
    public const int MaxBytes = 2 * 1024 * 1024;
}

public static class TransferStatuses
{
    public const string Uploading = "uploading";
    public const string Active = "active";
    public const string Expired = "expired";
    public const string Revoked = "revoked";
    public const string Exhausted = "exhausted";
}
