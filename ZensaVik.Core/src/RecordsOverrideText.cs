namespace ZensaVik.Core;

/// <summary>Why an approval was given without the patient's own SMS approval.</summary>
public static class RecordsOverrideText
{
    /// <summary>The sentence the evidence note carries for each reason code.</summary>
    public static string For(string reason) => reason switch
    {
        "phone" => "confirmed by phone",
        "in_person" => "patient here in person",
        "no_mobile" => "no mobile on our file",
        _ => "other",
    };
}
