/*
 * Reads a records export as untrusted XML and keeps the first usable first name, surname and date
 * of birth it meets. It then compares them with what the sender confirmed. The path overload wraps
 * the file in LimitedStream so at most MaxBytes reach a reader that refuses DTDs and caps
 * characters. Any limit or malformed XML ends the read early, but values already found are kept.
 * Compare turns a Found into an Outcome, and Words turns that into the shown line, a warning flag
 * and a match flag.
 */
using System.Globalization;
using System.Text;
using System.Xml;

namespace ZensaVik.Core;

/// <summary>Two checks on a records export before it's opened: pulling the patient's name and date of birth out of the XML without trusting it (no DTDs, no external resolution, a size and element limit), and comparing them with the details the sender confirmed.</summary>
public static partial class RecordsFilePeek
{
    public const int MaxElements = 4000;
    /// <summary>
    /// 4 MiB caps both the bytes LimitedStream passes on and the characters the reader accepts.
    /// </summary>
    public const long MaxBytes = 4 * 1024 * 1024;

    /// <summary>Reads the file at the path; an unreadable file gives nothing.</summary>
    public static Found? Xml(string path)
    {
        try
        {
            // The using here owns the file: disposing LimitedStream closes it, while the reader
            // itself leaves the stream open.
            using var stream = new LimitedStream(File.OpenRead(path), MaxBytes);
            return Xml(stream);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Missing, locked or forbidden files give null, the same as XML with nothing usable.
            // Other exceptions aren't caught here.
            return null;
        }
    }

    /// <summary>Takes the first name, surname and date of birth found, stopping once all three are known or the element limit is reached.</summary>
    public static Found? Xml(Stream stream)
    {
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            IgnoreWhitespace = true,
            MaxCharactersInDocument = MaxBytes,
            CloseInput = false,
        };
        string? first = null;
        string? surname = null;
        DateOnly? dob = null;
        void Take(string key, string value)
        {
            value = value.Trim();
            // Blank values and values over 100 characters are skipped without filling the slot, so
            // a later element can still supply it.
            if (value.Length == 0 || value.Length > 100) { return; }
            // Each slot is filled once, by the first usable value in document order. An unparsable
            // date leaves dob open for a later candidate.
            if (first == null && FirstNames.Contains(key)) { first = value; return; }
            if (surname == null && Surnames.Contains(key)) { surname = value; return; }
            if (dob == null && Births.Contains(key)) { dob = Date(value); }
        }
        var elements = 0;
        try
        {
            using var reader = XmlReader.Create(stream, settings);
            string? pending = null;
            while (reader.Read() && elements < MaxElements && (first == null || surname == null || dob == null))
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        elements++;
                        var key = Key(reader.LocalName);
                        // Text is taken only from a wanted element's own first text.
                        // <surname><x/>Smith</surname> gives nothing, because the child start tag
                        // resets pending.
                        pending = !reader.IsEmptyElement && Wanted(key) ? key : null;
                        if (!reader.HasAttributes) { break; }
                        for (var i = 0; i < reader.AttributeCount; i++)
                        {
                            reader.MoveToAttribute(i);
                            var attribute = Key(reader.LocalName);
                            // A "value" attribute stands for its element, so <birthDate
                            // value="1980-01-02"/> fills dob. Other attributes count under their
                            // own names, as in <patient dob="1980-01-02"/>.
                            Take(attribute == "value" ? key : attribute, reader.Value);
                        }
                        reader.MoveToElement();
                        break;
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                        if (pending != null)
                        {
                            Take(pending, reader.Value);
                            pending = null;
                        }
                        break;
                    case XmlNodeType.EndElement:
                        pending = null;
                        break;
                }
            }
        }
        catch (XmlException)
        {
            // Bad XML, a DTD, a file cut off at MaxBytes or too many characters all land here.
            // Anything found so far is kept, and only a read that found nothing gives null.
            if (first == null && surname == null && dob == null) { return null; }
        }
        return new Found(first, surname, dob);
    }

    private static bool Wanted(string key) => FirstNames.Contains(key) || Surnames.Contains(key) || Births.Contains(key);

    private static string Key(string name) => name.ToLowerInvariant();

    /// <summary>A date in one of the formats exports use, ignoring any time after it.</summary>
    public static DateOnly? Date(string s)
    {
        s = s.Trim();
        // A leading run of eight digits is tried as yyyyMMdd first, so "19800102" and
        // "19800102103000" both give 2 Jan 1980.
        if (s.Length >= 8 && s[..8].All(char.IsDigit)
            && DateOnly.TryParseExact(s[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var compact))
        {
            return compact;
        }
        // A space or T at index 10 cuts the text to ten characters. "1980-01-02T00:00:00" parses
        // as yyyy-MM-dd, and "02/01/1980 09:30" as 2 Jan 1980, day first.
        var timed = s.Length > 10 && s[10] is ' ' or 'T';
        return DateOnly.TryParseExact(timed ? s[..10] : s, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : null;
    }

    /// <summary>Whether the file's patient is the one the sender confirmed. Anything in the file that disagrees makes it differ; a match needs the surname and date of birth.</summary>
    public static Outcome Compare(Found? found, string firstName, string surname, string dateOfBirthIso)
    {
        if (found is null || !found.Any) { return Outcome.NotFound; }
        var confirmed = RecordsApprovalCheck.ParseDob(dateOfBirthIso);
        // Only values present on both sides are compared. A value missing from the file, or an
        // unparsable confirmed date, never counts against it.
        var differs = (found.Surname is { } s && Plain(s) != Plain(surname))
            || (found.FirstName is { } f && !SameFirst(f, firstName))
            || (found.DateOfBirth is { } d && confirmed is { } c && d != c);
        if (differs) { return Outcome.Differs; }
        // Example: a file with only a matching first name doesn't differ, but it has no surname,
        // so the result is NotFound rather than Matches.
        return found.Surname != null && found.DateOfBirth.HasValue && confirmed.HasValue ? Outcome.Matches : Outcome.NotFound;
    }

    /// <summary>
    /// Only the first space-separated word is compared, so "Mary Jane" and "mary" count as the same
    /// first name.
    /// </summary>
    private static bool SameFirst(string inFile, string confirmed)
        => Plain(inFile.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "")
            == Plain(confirmed.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "");

    /// <summary>Letters and digits only, lower case, without accents.</summary>
    private static string Plain(string s)
    {
        var sb = new StringBuilder();
        // FormD splits an accented letter into a base letter plus a mark, which is then dropped:
        // "Renée D'Arcy" becomes "reneedarcy".
        foreach (var ch in s.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(ch))
            {
                sb.Append(char.ToLowerInvariant(ch));
            }
        }
        return sb.ToString();
    }

    /// <summary>The line shown for an outcome, whether it's a warning, and whether it's a match.</summary>
    public static (string, bool, bool) Words(Outcome outcome, Found? found) => outcome switch
    {
        Outcome.Matches => ("Name and date of birth match", false, true),
        Outcome.Differs => ("Names " + Describe(found) + ": check it", true, false),
        _ => ("Open it to check the patient", false, false),
    };

    private static string Describe(Found? f)
    {
        if (f is null) { return "someone else"; }
        var parts = new List<string>();
        if (f.Name.Length > 0) { parts.Add(f.Name); }
        if (f.DateOfBirth is { } d) { parts.Add("born " + d.ToString("d MMM yyyy", CultureInfo.InvariantCulture)); }
        return parts.Count != 0 ? string.Join(", ", parts) : "someone else";
    }

    /// <summary>
    /// Entries are lower case because Key lowers every local name, and prefixes are already gone,
    /// so a prefixed "birthDate" still matches "birthdate".
    /// </summary>
    private static readonly string[] FirstNames = { "firstname", "givenname", "given", "forename", "forenames", "first_name", "given_name", "christianname", "fname" };
    private static readonly string[] Surnames = { "surname", "familyname", "family", "lastname", "last_name", "family_name", "lname" };
    private static readonly string[] Births = { "dob", "dateofbirth", "birthdate", "birthtime", "date_of_birth", "birth_date", "birthday" };
    private static readonly string[] DateFormats = { "yyyy-MM-dd", "yyyyMMdd", "d/M/yyyy", "dd/MM/yyyy", "d-M-yyyy", "d.M.yyyy", "d MMM yyyy", "d MMMM yyyy" };

    public sealed partial record Found(string? FirstName, string? Surname, DateOnly? DateOfBirth)
    {
        /// <summary>
        /// Blank parts are skipped, so a Found with only a surname has the Name "Smith", and one
        /// with neither has an empty Name.
        /// </summary>
        public string Name => string.Join(" ", new[] { FirstName, Surname }.Where(s => !string.IsNullOrWhiteSpace(s)));
    }

    /// <summary>A read-only stream that ends after a set number of bytes.</summary>
    private sealed class LimitedStream : Stream
    {
        private readonly Stream inner;
        private readonly long max;
        private long read;

        public LimitedStream(Stream inner, long max)
        {
            this.inner = inner;
            this.max = max;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => read;
            set => throw new NotSupportedException();
        }

        public override void Flush() { }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Once max bytes have been handed out, every read returns 0, which the XML reader
            // takes as the end of input.
            if (read >= max) { return 0; }
            // The cast stays in range because the result never exceeds count. With 10 bytes left,
            // a request for 4096 asks the inner stream for 10.
            var n = inner.Read(buffer, offset, (int)Math.Min(count, max - read));
            read += n;
            return n;
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing) { inner.Dispose(); }
            base.Dispose(disposing);
        }
    }

    public enum Outcome
    {
        NotFound = 0,
        Matches = 1,
        Differs = 2,
    }
}
