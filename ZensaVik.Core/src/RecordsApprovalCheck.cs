/*
 * Turns the patient's SMS answer into an outcome by comparing the date of birth they gave with the
 * one on file, and also makes initials from a name.
 */
using System.Globalization;
using System.Text;

namespace ZensaVik.Core;

/// <summary>The patient's answer to the approval SMS: approve or decline, with the date of birth they gave.</summary>
public sealed record RecordsApprovalAnswer(int V, string Answer, string Dob, DateTime AnsweredAt, string Id = "");

/// <summary>Checks a patient's approval answer against the date of birth on file.</summary>
public static class RecordsApprovalCheck
{
    /// <summary>A date of birth as dd/MM/yyyy or yyyy-MM-dd, or null if it is neither.</summary>
    public static DateOnly? ParseDob(string? s) =>
        DateOnly.TryParseExact(s ?? "", new[] { "dd/MM/yyyy", "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>"declined", "approved" when the dates of birth match, otherwise "dob_mismatch".</summary>
    public static string Outcome(RecordsApprovalAnswer answer, string? expectedDob)
    {
        if (answer.Answer == "decline") return "declined";
        // Any answer other than decline is checked, and both dates must parse; the same day
        // written in either format matches, while an unparsable date on either side gives
        // dob_mismatch.
        return ParseDob(answer.Dob) is { } given && ParseDob(expectedDob) is { } expected && given == expected
            ? "approved" : "dob_mismatch";
    }

    /// <summary>The first letter A-Z of each name, accents dropped.</summary>
    public static string Initials(string? first, string? surname)
    {
        string? Letter(string? s)
        {
            // Decomposing after upper-casing splits an accented capital into its base letter and a
            // mark, and the first A to Z character is taken, so a name with none adds nothing.
            char c = (s ?? "").Trim().ToUpperInvariant().Normalize(NormalizationForm.FormD).FirstOrDefault(ch => ch >= 'A' && ch <= 'Z');
            return c == '\0' ? null : c.ToString();
        }
        return Letter(first) + Letter(surname);
    }
}
