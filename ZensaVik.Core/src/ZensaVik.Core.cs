/*
 * Immutable positional records carry a records-transfer consent from the patient's details through
 * the source and receiving practices to the scope and signature. Nothing here checks formats or
 * required fields, so callers must supply valid strings. ConsentAddresses.Text joins street,
 * suburb and "state postcode" with ", ", trimming each part and dropping blank ones. For example,
 * "1 Main St", "", "NSW", "2000" gives "1 Main St, NSW 2000", and a null address gives "".
 * ConsentRequestScope treats only the exact, case-sensitive Send value "summary" as abridged, so
 * any other value reads as the full record. A drawn signature's stroke points only make sense
 * alongside the Width and Height of the canvas they were drawn on.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZensaVik.Core;

/// <summary>
/// DateOfBirth, Email and Phone are plain strings with no format enforced, and Address cannot be
/// null here. ConsentAddresses.Text returns the one-line form of Address, with empty parts left
/// out.
/// </summary>
public sealed record ConsentPatient (string FirstName, string OtherNames, string Surname, string DateOfBirth, ConsentAddress Address, string Email, string Phone);

/// <summary>The optional second patient in a paediatric or combined consent.</summary>
public sealed record ConsentChild (string Name, string DateOfBirth);

/// <summary>An earlier practice whose records are being gathered to go with this one's.</summary>
/// <param name="Phone">Optional.</param>
/// <param name="PatientAddress">Optional.</param>
public sealed record ConsentPreviousPractice (
    string Name,
    string Address = "",
    string Phone = "",
    string Doctor = "",
    ConsentAddress? PatientAddress = null
);

/// <summary>An address as typed, used when the record carries separate address fields.</summary>
public static class ConsentAddresses {
    /// <summary>One line, in the order a practice's patient list files an address.</summary>
    public static string Text (ConsentAddress? a) =>
        a is null ? "" : string.Join (", ", new[] { a.Street, a.Suburb, $"{a.State} {a.Postcode}".Trim () }.Where (x => !string.IsNullOrWhiteSpace (x)).Select (x => x.Trim ()));
}

/// <summary>The practice the records are requested from. Only the name is required (ยง9).</summary>
/// <param name="Phone">Optional.</param>
/// <param name="Email">Optional.</param>
/// <param name="Doctor">Optional; the treating GP, named only where the practice's style is <c>clinical</c>.</param>
/// <param name="ProviderNumber">Optional.</param>
public sealed record ConsentReceiving (
    string Practice,
    string Address,
    string Phone,
    string Email,
    string Doctor,
    string ProviderNumber
);

/// <summary>What is being asked for (ยง2.5).</summary>
/// <param name="Send">What the gaining practice should be sent: "full" or "summary".</param>
/// <param name="Urgent">Whether the request is urgent (the header flag, ยง8.10).</param>
/// <param name="Reason">Optional; a one-line reason.</param>
public sealed record ConsentRequestScope (
    string Send = "full",
    bool Urgent = false,
    string Reason = ""
) {
    /// <summary>Whether this is an abridged record.</summary>
    public bool Summary => Send == "summary";

    /// <summary>What the letter and the portal's proof both say about <see cref="Send"/>.</summary>
    public string SendText => Summary ? "A health summary only" : "All the patient's records";
}

/// <summary>The patient's acknowledgement: who they are, and how they signed (ยง2.7, S9.6.4).</summary>
/// <param name="Name">The typed name; used when no drawing is offered, or as its alternative form (ยง2.7.4).</param>
/// <param name="Typed">true when the signature is the typed name, false when it is a captured drawing (ยง2.7.1).</param>
/// <param name="Strokes">
/// The drawing, if there is one: strokes of (x,y,time) points (S9.6.4).
/// Absent when <see cref="Typed"/> is true.
/// </param>
/// <param name="Width">The canvas it was drawn on, in pixels; needed to read the coordinates back.</param>
/// <param name="Height">The canvas's height in pixels; needed to read the coordinates back.</param>
public sealed record ConsentSignature (
    string Name,
    bool Typed,
    List<List<double[]>>? Strokes,
    double Width,
    double Height
);
