/*
 * Holds the step order, labels and headings of the send and request wizards, and the checks that
 * decide whether the recipient, patient and files steps can move on; each check returns a message
 * for the user, or null when the step is complete. Field rules are delegated to RecipientCheck,
 * RecordSubject, DateOfBirth and LinkEmailText, and this code adds only the order of the checks
 * and the ticks the form requires. EmailConfirmation ties the double-checked tick to the exact
 * address it was given for.
 */
using ZensaVik.Contracts;

namespace ZensaVik.Core;

/// <summary>
/// The steps of one send, and the checks that decide whether each step is complete.
/// </summary>
public static class SendFlow
{
    /// <summary>
    /// The steps of a send, by number. Named here so a change in their order breaks at build, not on a practice's PC.
    /// </summary>
    public const int WhoseRecords = 0, Who = 1, Why = 2, Files = 3, Review = 4, Send = 5, CleanUp = 6;

    /// <summary>Step labels of a send, and the heading shown on each step.</summary>
    public static readonly string[] Steps = ["Sending to", "Who", "Why", "Files", "Review", "Send", "Clean up"];
    /// <summary>
    /// Indexed by the step constants above, so Steps and Titles both need seven entries in that
    /// order.
    /// </summary>
    public static readonly string[] Titles = ["Who are you sending to?", "Who's it going to?", "Why?", "Preview and check", "Review the email", "Send", "Clean up"];

    /// <summary>Step labels of a request, and the heading shown on each step.</summary>
    public static readonly string[] RequestSteps = ["Sending to", "Who", "What", "Send"];
    /// <summary>
    /// The request wizard's four steps are indexed by position, not by the send constants.
    /// </summary>
    public static readonly string[] RequestTitles = ["Who are you asking?", "Who's it going to?", "What do you need?", "Review the request"];

    /// <summary>
    /// The starting choice for a transfer of care to another practice, with the export suggestion
    /// shown on the files step.
    /// </summary>
    public static SendStart TransferOut { get; } = new SendStart(ReleaseAuthority.TransferOfCare, "practice", "Export the patient's record", "Best Practice: File > Export patient, as XML, or a PDF health summary from the patient's record. Other software: export the patient's record as XML or PDF.");

    public const string EmailNeeded = "Enter the recipient's email address.";

    public const string TransferExportTitle = "Export the patient's record";

    /// <summary>The PDF health summary and the XML transfer are both exports, so they share this suggestion.</summary>
    public const string TransferExportTip = "Best Practice: File > Export patient, as XML, or a PDF health summary from the patient's record. Other software: export the patient's record as XML or PDF.";
    public const string SamePatientText = "Same patient as the request form";

    /// <summary>Whether this is an address the link can be sent to.</summary>
    public static bool IsEmail(string? s) => LinkEmailText.IsAddress(s);

    /// <summary>Why the name and reference of whose records these are can't be used, or null.</summary>
    public static string? WhoseRecordsProblem(string name, string reference, Terminology terms) =>
        RecordSubject.Problem(name, reference, terms);

    /// <summary>Null when one recipient is ready. Checks every field, so whether the next path is opened is decided in one place.</summary>
    public static string? RecipientProblem(RecipientEntry r, IReadOnlyList<string> providers)
    {
        // True when the link goes by SMS and no email is entered; then the email and its tick are
        // skipped and RecipientCheck alone decides. An email entered for an SMS link must still be
        // valid and ticked.
        var needsEmail = r.LinkBySms && string.IsNullOrWhiteSpace(r.Email);
        if (!needsEmail && !IsEmail(r.Email))
            return EmailNeeded;
        if (!needsEmail && !r.EmailChecked)
            return "Double-check the email address, then tick the box.";
        // The identity rules for the chosen check, mobile and email come last, so email problems
        // are reported first.
        return RecipientCheck.Problem(r.Check, r.Mobile, r.Email, providers);
    }

    public static string? RequestRecipientProblem(RecipientEntry r, IReadOnlyList<string> providers)
    {
        // A request needs some way to reach them: email, mobile or both. An email that is entered
        // must be valid and ticked, while the mobile is left to RecipientCheck with forRequest
        // set.
        var email = !string.IsNullOrWhiteSpace(r.Email);
        if (!email && string.IsNullOrWhiteSpace(r.Mobile))
            return "Enter their email address or mobile, so the link can reach them.";
        if (email && !IsEmail(r.Email))
            return "Check their email address.";
        if (email && !r.EmailChecked)
            return "Double-check the email address, then tick the box.";
        return RecipientCheck.Problem(r.Check, r.Mobile, r.Email, providers, request: true);
    }

    public static string? FilesProblem(FileChecklist files) => files.Problem();

    /// <param name="samePatient">Whether the person who asked is the person it's about, a separate tick because ticking it says the request was checked against the record.</param>
    public static string? TransferPatientProblem(string dateOfBirth, bool samePatient, DateOnly today)
    {
        // The date is parsed against the today passed in, not the clock.
        if (DateOfBirth.Parse(dateOfBirth, today) is null)
            return "Enter the patient's date of birth, like 3/2/1980.";
        // A valid date alone isn't enough: the Same patient tick is still required.
        return samePatient ? null : "Check the name and date of birth against the request form, then tick Same patient.";
    }
}

/// <summary>One recipient, as the form has it: who they are, where to reach them, and how they prove who they are.</summary>
public sealed record RecipientEntry(
    string Name, string Company, string Email, bool EmailChecked, string Mobile, string Check, bool PhotoId = false, bool LinkBySms = false);

public sealed record SendStart(ReleaseAuthority Reason, string SendingTo, string FilesTipTitle, string FilesTip);

/// <summary>
/// The tick that says the email address was double-checked. Changing the address clears it, and it can't be ticked while the address is empty.
/// </summary>
public sealed class EmailConfirmation
{
    public const string Text = "Double-checked email";

    /// <summary>
    /// Starts empty and unconfirmed; null assigned to Email is stored as empty.
    /// </summary>
    private string email = "";
    private bool confirmed;

    public string Email
    {
        get => email;
        set
        {
            var next = value ?? "";
            if (!string.Equals(next, email, StringComparison.Ordinal))
                confirmed = false;
            email = next;
        }
    }

    public bool Confirmed
    {
        // Reads false while the address is blank, even if it was ticked earlier. Ticking a blank
        // address stores false, so the tick doesn't come back when an address is typed later.
        get => confirmed && email.Trim().Length > 0;
        set => confirmed = value && email.Trim().Length > 0;
    }
}
