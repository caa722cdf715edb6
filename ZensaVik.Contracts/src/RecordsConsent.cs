/*
 * Keeps every consent wording that has been current, so that a request's recorded version and hash
 * can be checked against the exact text that was signed. Each Wording joins its title, statements,
 * points and declaration into Text with newlines, drops empty pieces, and hashes that text with
 * its placeholders unfilled, since Fill is used only for display. For looks a wording up by its
 * exact version string and returns null for an unknown one, and the static shortcuts all read from
 * Current. Required drops the last point only for someone signing for themselves when
 * LastPointForOthers is set: V4's three points give 2 for oneself and 3 for others.
 */
namespace ZensaVik.Contracts;

/// <summary>
/// Wording for the consent question on the records request kinds. The text
/// mustn't change without changing <see cref="Version"/> too: the hash of it
/// travels with each request.
/// </summary>
/// <remarks>
/// <c>{practice}</c> and <c>{doctor}</c> are filled with the practice's and
/// the doctor's names when the text is shown.
/// </remarks>
public static class RecordsConsent
{
    /// <summary>
    /// V1 and V2 share this title and their hashes include it, so editing this string changes the
    /// Text and Sha256Hex of both retained versions, and requests already recorded against them
    /// would no longer match.
    /// </summary>
    private const string TitleText = "Consent to transfer my medical records";
    /// <summary>
    /// This is the last line of V1's and V2's hashed text. V3 and V4 pass an empty declaration
    /// instead, and the Where filter in Text leaves it out entirely.
    /// </summary>
    private const string DeclarationText = "The details I've given are correct.";

    /// <summary>
    /// One retained wording: its title, the statements shown, the commitments
    /// a signer ticks and the closing declaration.
    /// </summary>
    /// <param name="Version">Recorded with a signed request.</param>
    /// <param name="Title">Shown as a heading, above <paramref name="Statements"/>.</param>
    /// <param name="Points">The commitments, each ticked on its own box.</param>
    /// <param name="Declaration">The last sentence, by itself.</param>
    /// <param name="Statements">Information shown without a checkbox.</param>
    /// <param name="LastPointForOthers">Whether the last commitment is only asked when signing for someone else.</param>
    public sealed record Wording(
        string Version,
        string Title,
        IReadOnlyList<string> Points,
        string Declaration,
        IReadOnlyList<string>? Statements = null,
        bool LastPointForOthers = false)
    {
        /// <summary>Commitments asked of a signer: all of them, less the last one when it is only for signing for someone and they aren't.</summary>
        public int Required(bool forOthers) => LastPointForOthers && !forOthers ? Points.Count - 1 : Points.Count;

        /// <summary>Whether commitment <paramref name="i"/> is asked of a signer who signs for someone else (<paramref name="forOthers"/>) or not.</summary>
        public bool Shown(int i, bool forOthers) => i < Required(forOthers);

        /// <summary>
        /// The whole thing, <em>title first</em>, one non-empty line each:
        /// what the hash is taken over.
        /// </summary>
        public string Text => string.Join("\n", new[] { Title }.Concat(Statements ?? [])
            .Concat(Points).Append(Declaration).Where(x => x.Length > 0));

        /// <summary>
        /// sha256 hex of <see cref="Text"/>'s UTF-8, stored with a request.
        /// </summary>
        public string Sha256Hex
        {
            // The hash is recomputed on every read rather than cached, so it always follows the
            // record's current values, including those of a copy made with a with-expression such
            // as V4.
            get
            {
                // The hash covers the exact bytes of Text, so line order, the newline separators
                // and any whitespace all matter: V3's Text is seven lines (title, three
                // statements, three points) with no trailing newline.
                var bytes = System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(Text));
                // SHA-256 gives 32 bytes, so the result is always 64 lowercase hex characters.
                return Convert.ToHexStringLower(bytes);
            }
        }
    }

    /// <summary>The original wording.</summary>
    static readonly Wording V1 = new(
        "records-consent-1", TitleText,
        [
            "I ask my previous practice to send a copy of my medical records, and those of any children listed, to {doctor} at {practice}.",
            "If I'm signing for a child or someone in my care, I'm their parent, guardian or authorised carer, and I can give consent for them.",
            "I understand my records may include sensitive information, such as about mental health or sexual health.",
            "My previous practice keeps its own copy of my records, as the law requires.",
            "I can withdraw this consent before the records are sent, by calling {practice}.",
        ],
        DeclarationText);

    /// <summary>v1 with more commitments.</summary>
    static readonly Wording V2 = new(
        "records-consent-2", TitleText,
        [
            "I ask my previous practice to send a copy of my medical records, and those of any children listed, to {doctor} at {practice}.",
            "If I'm signing for a child or someone in my care, I'm their parent, guardian or authorised carer, and I can give consent for them.",
            "I understand my records may include sensitive information, such as about mental health or sexual health.",
            "The records are sent securely under the Privacy Act 1988 and the Australian Privacy Principles.",
            "Either practice may contact me if they need to confirm who I am.",
            "My previous practice keeps its own copy of my records, as the law requires.",
            "My previous practice may keep a copy of this request for its records.",
            "I can withdraw this consent before the records are sent, by calling {practice}.",
        ],
        DeclarationText);

    /// <summary>Simplified wording: three commitments, signing for a child in the last one, and the rest as statements.</summary>
    static readonly Wording V3 = new(
        "records-consent-3", "Your consent",
        [
            "I consent to this transfer of my medical records.",
            "I confirm the details I've provided are correct.",
            "If I'm signing for a child or someone in my care, I'm their parent, guardian or authorised carer, and I can give consent for them.",
        ],
        "",
        Statements:
        [
            "I authorise my previous practice to securely send the selected medical records to {practice} for my ongoing healthcare.",
            "I understand these records may contain sensitive health information, including mental or sexual health information. I can withdraw my consent before the records are sent.",
            "Either practice may contact me if they need to confirm who I am.",
        ]);

    /// <summary>v3 with the last commitment asked only when signing for someone else, and the withdrawal sentence dropped.</summary>
    static readonly Wording V4 = V3 with
    {
        Version = "records-consent-4",
        LastPointForOthers = true,
        Statements =
        [
            "I authorise my previous practice to securely send the selected medical records to {practice} for my ongoing healthcare.",
            "I understand these records may contain sensitive health information, including mental or sexual health information.",
            "Either practice may contact me if they need to confirm who I am.",
        ],
    };

    /// <summary>Every wording that has ever been current, newest last.</summary>
    public static readonly IReadOnlyList<Wording> All = [V1, V2, V3, V4];

    /// <summary>The wording a request recorded by <paramref name="version"/> can be checked against.</summary>
    public static Wording? For(string version) => All.FirstOrDefault(w => w.Version == version);

    /// <summary>The wording we write and show today.</summary>
    public static Wording Current => V4;
    /// <summary>
    /// These shortcuts read Current on every access, so moving Current to a newer wording switches
    /// all of them together. Each wording's Version has to be unique within All, because For
    /// returns the first match.
    /// </summary>
    public static string Version => Current.Version;
    public static string Title => Current.Title;
    /// <summary>
    /// V1 and V2 have no statements, so a null list becomes an empty one here instead of reaching
    /// callers.
    /// </summary>
    public static IReadOnlyList<string> Statements => Current.Statements ?? [];
    public static IReadOnlyList<string> Points => Current.Points;
    public static string Declaration => Current.Declaration;
    /// <summary>
    /// This is the text as hashed, still holding {practice} and {doctor}. Sha256Hex is taken over
    /// this unfilled form, not over what Fill produces for the patient to read.
    /// </summary>
    public static string Text => Current.Text;
    /// <summary>
    /// This is the hash of the current wording's Text, the value that goes with a newly signed
    /// request.
    /// </summary>
    public static string Sha256Hex => Current.Sha256Hex;

    /// <summary>The age limit for children listed on a request.</summary>
    public const int ChildAgeLimit = 14;
    /// <summary>One request covers the sender and up to this many children.</summary>
    public const int MaxChildren = 4;

    /// <summary>Fills the names in a template and the text built from it.</summary>
    public static string Fill(string text, string practice, string doctor) =>
        text.Replace("{practice}", practice).Replace("{doctor}", doctor);
}
