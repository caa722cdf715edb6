/*
 * Holds release-method codes and helpers that detect and strip the "+id" suffix, so a recorded
 * value such as "sms+id" splits into "sms" plus a photo-ID flag.
 */
namespace ZensaVik.Contracts;

/// <summary>The release methods for new records: "microsoft", "google", "sms", "phone",
/// "device", "none", "mailbox", plus the "+id" suffix composable onto the verification
/// methods ("microsoft+id", "sms+id", ...) and the terminal id-only value "photo_id".
/// "+id" / the terminal value record that the resident's photo ID was also shown.</summary>
public static class ReleaseMethods
{
    public const string Microsoft = "microsoft";
    public const string Google = "google";
    public const string Sms = "sms";
    public const string Phone = "phone";
    public const string Device = "device";
    public const string None = "none";
    public const string Mailbox = "mailbox";
    /// <summary>
    /// The bare "id" token; the suffix is this with a leading plus, and because "photo_id" ends in
    /// "_id", WithPhotoId returns false for the photo-ID-only method and WithoutPhotoId leaves it
    /// unchanged.
    /// </summary>
    public const string PhotoId = "id";
    public const string PhotoIdSuffix = "+id";
    /// <summary>The photo-ID-only method.</summary>
    public const string OnlyPhotoId = "photo_id";

    /// <summary>True when a recorded method string carries the photo-ID suffix ("+id").</summary>
    public static bool WithPhotoId(string? method) =>
        method?.EndsWith(PhotoIdSuffix, StringComparison.Ordinal) == true;

    /// <summary>The method without the photo-ID suffix; unchanged when there is none.</summary>
    public static string WithoutPhotoId(string? method) =>
        WithPhotoId(method) ? method![..^PhotoIdSuffix.Length] : method!;
}
