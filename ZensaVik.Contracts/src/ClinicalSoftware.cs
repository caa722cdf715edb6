/*
 * Defines the coded list of clinical software a sender can choose. All is the single ordered table
 * of codes and display labels that every lookup searches. IsCode and Clean accept only exact,
 * case-sensitive matches against All. Label takes the tuple that FirstOrDefault returns, and the
 * default tuple has a null Label, so an unknown code gives null. Product uses Label except for its
 * own short names for Best Practice and Zanda, and it returns null for Other, None and null.
 */
namespace ZensaVik.Contracts;

/// <summary>
/// Which clinical software a sender files into, as a short coded list.
/// "Other" and "None" (for sending on paper) are fallbacks.
/// </summary>
public static class ClinicalSoftware
{
    /// <summary>
    /// These strings are the stored values. A stored value that is no longer listed in All fails
    /// IsCode and has no label. The longest code, "clinic_to_cloud", has 15 characters, well under
    /// MaxLength.
    /// </summary>
    public const string BestPractice = "bp_premier";
    public const string MdClinical = "md_clinical";
    public const string MdHelix = "md_helix";
    public const string Zedmed = "zedmed";
    public const string Communicare = "communicare";
    public const string MediRecords = "medirecords";
    public const string Genie = "genie";
    public const string Gentu = "gentu";
    public const string Medtech = "medtech";
    public const string ClinicToCloud = "clinic_to_cloud";
    public const string BpOmni = "bp_omni";
    public const string Halaxy = "halaxy";
    public const string Cliniko = "cliniko";
    public const string Zanda = "zanda";
    public const string Splose = "splose";
    /// <summary>
    /// Other and None are listed in All, so IsCode and Clean accept them, but Product maps both to
    /// null.
    /// </summary>
    public const string Other = "other";
    public const string None = "none";

    /// <summary>Longest stored coded value.</summary>
    public const int MaxLength = 32;

    /// <summary>
    /// Returns whether the code is one of the short coded list above.
    /// </summary>
    public static bool IsCode(string code) => code is not null && All.Any(s => s.Code == code);

    /// <summary>
    /// Normalises a submitted checklist value: the trimmed code when it is one of the above,
    /// otherwise null.
    /// </summary>
    public static string Clean(string code)
    {
        // Trimming happens before the lookup, so " zedmed " cleans to "zedmed". A null input stays
        // null through the ?. operator.
        var c = code?.Trim();
        // Case is not folded, so "Zedmed" fails IsCode and cleans to null.
        return IsCode(c) ? c : null;
    }

    /// <summary>The human display name for a code, or null when the code is unknown.</summary>
    public static string Label(string code) =>
        All.FirstOrDefault(s => s.Code == code).Label;

    /// <summary>
    /// The product name for a code. Null when there is nothing to point at (Other, None, unknown).
    /// </summary>
    public static string Product(string code) => code switch
    {
        BestPractice => "Best Practice",
        Zanda => "Zanda",
        Other or None or null => null,
        _ => Label(code),
    };

    /// <summary>
    /// The canonical checklist and order.
    /// </summary>
    public static readonly IReadOnlyList<(string Code, string Label)> All =
    [
        (BestPractice, "Best Practice (Bp Premier)"),
        (MdClinical, "MedicalDirector Clinical"),
        (MdHelix, "MedicalDirector Helix"),
        (Zedmed, "Zedmed"),
        (Communicare, "Communicare"),
        (MediRecords, "MediRecords"),
        (Genie, "Genie"),
        (Gentu, "Gentu"),
        (Medtech, "Medtech"),
        (ClinicToCloud, "Clinic to Cloud"),
        (BpOmni, "Bp Omni"),
        (Halaxy, "Halaxy"),
        (Cliniko, "Cliniko"),
        (Zanda, "Zanda (Power Diary)"),
        (Splose, "Splose"),
        (Other, "Other"),
        (None, "None or paper"),
    ];
}
