/*
 * Turns the two practice-software answers, and optionally the destination practice's name, into
 * ordered steps plus confirmed help links. For cleans both answers through ClinicalSoftware.Clean,
 * then sends a named source to Known and an unnamed one to Unknown. Known uses PdfStep for the PDF
 * instruction and link that belong to each source. Every result is built fresh from constants and
 * the four link fields, so no state is shared between calls, and ExportGuidance.Text joins the
 * steps into one paragraph.
 */
namespace ZensaVik.Contracts;

/// <summary>A link worth offering: one we have confirmed is live. Guessing a URL and getting it
/// wrong reads as disrespect, so we only print the ones we have seen.</summary>
/// <param name="Label">How to show it. The vendors call the same thing by several names.</param>
/// <param name="Url">A confirmed, live address. Nothing is invented.</param>
public sealed record HelpLink(string Label, string Url);

/// <summary>
/// What to tell the person making a records request about getting the patient's record out of
/// the practice software. It works from the structured answers alone and holds no state.
/// </summary>
public static class RecordsExportGuidance
{
    /// <summary>
    /// The four links are declared before Confirmed because static initialisers run in textual
    /// order. If Confirmed were moved above them, it would be filled with nulls.
    /// </summary>
    public static readonly HelpLink BpExport = new("Best Practice: exporting a patient",
        "https://kb.bpsoftware.net/bppremier/oxford/Utilities/ExportingPatients.htm");

    public static readonly HelpLink MdExport = new("MedicalDirector: exporting clinical data",
        "https://knowledge.clinical.medicaldirector.com/topics_reuse/Exporting_Clinical_Data.html");

    public static readonly HelpLink HelixExtract = new("Helix: extracting patient records",
        "https://knowledge.helix.medicaldirector.com/topics/Extracting_Patient_Records.html");

    public static readonly HelpLink BpOmniExport = new("Bp Omni: exporting a patient record",
        "https://kb.bpsoftware.net/bpomni/Management/ExportSingleRecords.htm");

    /// <summary>
    /// The export pages that have been confirmed live.
    /// </summary>
    public static readonly IReadOnlyList<HelpLink> Confirmed = [BpExport, MdExport, HelixExtract, BpOmniExport];

    /// <summary>
    /// The opening line of the full-record PDF route.
    /// </summary>
    private const string FullPdf = "Export the full record as a PDF, with documents and results.";

    /// <summary>
    /// What to tell the person who made the request about getting the patient's record out of
    /// the software they are leaving.
    /// </summary>
    /// <param name="oldPracticeSoftware">The current program, as the dictionary carries it. Null
    /// or blank when nobody has said.</param>
    /// <param name="newPracticeSoftware">The program being moved to. Null when it is unknown.</param>
    /// <param name="newPracticeName">The destination practice by name, for when the program is
    /// unknown and the request is being addressed to that practice anyway.</param>
    public static ExportGuidance For(string? oldPracticeSoftware, string? newPracticeSoftware, string? newPracticeName = null)
    {
        // Both answers go through the same cleaning, so the string comparisons in Known and
        // Unknown see whatever form Clean returns. A null from Clean counts as unknown.
        var from = ClinicalSoftware.Clean(oldPracticeSoftware);
        var to = ClinicalSoftware.Clean(newPracticeSoftware);

        // A known source decides the route, and then the destination practice's name is not used
        // at all.
        if (from is not null) return Known(from, to);
        return Unknown(to, newPracticeName);
    }

    /// <summary>Exporting from a program we know, towards one we do (or do not, yet) know.</summary>
    private static ExportGuidance Known(string from, string? to)
    {
        // Exact source and destination pairs are checked first, so a matched pair never reaches
        // the generic routes below. A pair not listed here, such as bp_premier to md_clinical,
        // falls through to the final PDF route.
        if (from == "bp_premier" && to == "bp_premier")
            return new([$"Export the patient as XML: File > Export patient, whole record."],
                [BpExport]);

        if (from == "md_clinical" && to == "bp_premier")
            return new(
            [
                "Export the patient as XML from MedicalDirector's Import/Export wizard (Best Practice imports it).",
                "Also export a PDF from the same wizard, in case the import doesn't take.",
            ], [MdExport]);

        if (from == "md_clinical" && to == "md_clinical")
            return new([$"Export the patient as XML from the Import/Export wizard."], [MdExport]);

        if (from == "communicare" && to == "communicare")
            return new([$"Export the patient as Communicare XML, and a PDF of the record."],
                []);

        // The destination is unknown but the program being left exports XML: offer both.
        if (to is null && from is "bp_premier" or "md_clinical" or "communicare")
        {
            // PdfStep has no case of its own for communicare. So for that source the second line
            // is the generic print-to-PDF step and the link list is empty.
            var (pdfStep, links) = PdfStep(from);
            return new(["Export the patient as XML, and the full record as a PDF.", pdfStep],
                links);
        }

        // Every other known source gets the full-record PDF line followed by its own step. For
        // example, md_helix to bp_premier gives FullPdf, the md_helix extract step and
        // HelixExtract. An unlisted code gets the print fallback and no links.
        var pdf = PdfStep(from);
        return new([FullPdf, pdf.Step], pdf.Links);
    }

    /// <summary>The fallback route: export the whole record as a PDF.</summary>
    /// <param name="from">The program being left.</param>
    private static (string Step, IReadOnlyList<HelpLink> Links) PdfStep(string from) => from switch
    {
        "bp_premier" => ("In Best Practice, use the Subpoena Tool and choose PDF.", [BpExport]),
        "md_clinical" => ("In MedicalDirector, use the Import/Export wizard and choose PDF.", [MdExport]),
        "md_helix" => ("In Helix, use Patient Extract (Settings > Patient Management).", [HelixExtract]),
        "bp_omni" => ("In Bp Omni, use Export single patient record.", [BpOmniExport]),
        "none" => ("Scan the paper record to a PDF.", []),
        _ => ("Or print the record to PDF from your software.", []),
    };

    /// <summary>Exporting from a program nobody has named, towards one we may know.</summary>
    private static ExportGuidance Unknown(string? to, string? newPracticeName)
    {
        // A blank or missing name becomes the generic wording, and a given name is trimmed before
        // it goes into the sentence.
        var practice = string.IsNullOrWhiteSpace(newPracticeName) ? "The practice" : newPracticeName.Trim();
        var uses = ClinicalSoftware.Product(to) is { } product ? $"{practice} uses {product}." : null;

        // Each of the three known destinations leads with the uses sentence, then an XML step for
        // a shared program and a PDF fallback, with that destination's links. With nothing known
        // about either program, the PDF comes first and XML is offered as an extra. Any other
        // destination that Product names gets only the uses sentence and FullPdf, and all
        // remaining cases get FullPdf alone.
        return to switch
        {
            "bp_premier" => new(
            [
                uses,
                "If you use Best Practice or MedicalDirector, export the patient as XML and a PDF.",
                "Otherwise, export the full record as a PDF.",
            ], [BpExport, MdExport]),

            "md_clinical" => new(
            [
                uses,
                "If you use it too, export the patient as XML and a PDF.",
                "Otherwise, export the full record as a PDF.",
            ], [MdExport]),

            "communicare" => new(
            [
                uses,
                "If you use it too, export the patient as XML and a PDF.",
                "Otherwise, export the full record as a PDF.",
            ], []),

            null => new(
            [
                FullPdf,
                "If you use Best Practice or MedicalDirector, add an XML export too.",
            ], [BpExport, MdExport]),

            _ when uses is not null => new(
            [
                uses,
                FullPdf,
            ], []),

            _ => new([FullPdf], []),
        };
    }
}

/// <summary>
/// What to tell the client to do, one step at a time, with the vendors' own help pages.
/// </summary>
/// <param name="Lines">What the client should do, in order, one step per line.</param>
/// <param name="Links">Where the program's own help is, when we know it. A link is only given
/// when it is confirmed rather than guessed.</param>
public sealed record ExportGuidance(IReadOnlyList<string> Lines, IReadOnlyList<HelpLink> Links)
{
    /// <summary>The steps as one paragraph.</summary>
    public string Text => string.Join(" ", Lines);
}
