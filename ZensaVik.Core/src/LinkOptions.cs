namespace ZensaVik.Core;

/// <summary>
/// How a secure link is checked and made available: the check, the receiver's mobile,
/// how many days the link stays available (7 by default), whether a receipt is sent,
/// and the staff member's email and name.
/// </summary>
public sealed record LinkOptions(
    string Check,
    string? Mobile,
    int Days = 7,
    bool Receipt = true,
    string? Email = null,
    string? StaffName = null,
    bool PhotoId = false)
{
    /// <summary>The files can be offered for a set number of days (1, 2, 3, 7 or 14); the default is 7.</summary>
    public static readonly int[] ExpiryDays = [1, 2, 3, 7, 14];

    /// <summary>The channel: "phone" or "sms" (the default).</summary>
    public string Channel => Check switch
    {
        "phone" or "photo_id" => "phone",
        "signin" => ZensaVik.Core.Mobile.Normalise(this.Mobile) is null ? "phone" : "sms",
        _ => "sms",
    };

    /// <summary>Whether the link is checked by SMS code and so needs a mobile number.</summary>
    public bool NeedsMobile => Check is "sms" or "signin_sms";
}
