/*
 * Appends masked, timestamped entries to a size-capped log in one folder and reads them back for
 * support. Every public writer masks its text with Mask, and the exception writers add Describe's
 * rendering of the exception chain. Write then truncates, stamps and indents the entry, and under
 * a lock rolls the files before any append that would push the current one over the cap. Roll
 * shifts each numbered file up one slot and deletes the oldest, and Recent reads the same files
 * under the same lock, keeping only the tail. A failed write ends up in LastProblem and is never
 * thrown to the caller.
 */
namespace ZensaVik.Core;

using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// An on-disk diagnostic log: where a <c>MessageBox</c> says something failed, this says why.
///
/// <para>Files are rolled over by size and capped in number, and every entry is masked before it is
/// written, so the log can be handed over without carrying addresses, paths, keys or tokens.</para>
/// </summary>
public sealed class DiagnosticLog
{
    public const string FileName = "zensavik.log";
    public const long DefaultMaxBytes = 1024 * 1024;   // 1 MB
    /// <summary>
    /// The count includes the current file: with 5, the log keeps the current file plus
    /// zensavik.1.log to zensavik.4.log.
    /// </summary>
    public const int DefaultMaxFiles = 5;

    /* An entry this size is someone's exception with a stack, not a sentence; longer entries are cut. */
    const int MaxEntryChars = 16_000;

    /// <summary>
    /// Supplies each entry's timestamp; when none is given the constructor uses the local
    /// DateTimeOffset.Now.
    /// </summary>
    readonly Func<DateTimeOffset> clock;
    /// <summary>
    /// Serializes rolling, appending and Recent's reads within this instance, so this object never
    /// reads a file in the middle of its own rotation.
    /// </summary>
    readonly object gate = new();
    readonly long maxBytes;
    readonly int maxFiles;

    public DiagnosticLog(string folder, long maxBytes = DefaultMaxBytes, int maxFiles = DefaultMaxFiles,
        Func<DateTimeOffset>? clock = null)
    {
        Folder = folder;
        // Clamps the settings: a cap below 1024 bytes becomes 1024, and a file count below one
        // becomes one, in which case every roll deletes all numbered files and the current one, so
        // the log restarts empty.
        this.maxBytes = Math.Max(1024, maxBytes);
        this.maxFiles = Math.Max(1, maxFiles);
        this.clock = clock ?? (() => DateTimeOffset.Now);
    }

    public string Folder { get; }
    public string CurrentFile => Path.Combine(Folder, FileName);

    /// <summary>
    /// What went wrong the last time logging itself failed, or null if it has not. The caller must be able
    /// to say this ("I couldn't write the log") rather than going silent.
    /// </summary>
    public string? LastProblem { get; private set; }

    /// <summary>
    /// The log and its rolled-over siblings that exist, newest first: the current file, then <c>.1</c>,
    /// <c>.2</c> and so on, where <c>.1</c> is always the most recent file that is not the current one.
    /// </summary>
    public IEnumerable<string> Files => Enumerable.Range(0, maxFiles).Select(Numbered).Where(File.Exists);

    /// <summary>
    /// Slot 0 is the current file; slot n is zensavik.{n}.log, so 2 gives zensavik.2.log.
    /// </summary>
    string Numbered(int n) => n == 0 ? CurrentFile : Path.Combine(Folder, "zensavik." + n + ".log");

    // ─── writing (every level, with its own line) ─────────────────────────────────────────────────────────

    /// <summary>What the app decided, in its own words (masked: a message can still carry an address).</summary>
    public void Info(string message) => Write("INFO ", Mask(message));

    /// <summary>A failure, an outage, a fallback — anything the user is about to be shown. The text is
    /// masked at write time.</summary>
    public void Warn(string message) => Write("WARN ", Mask(message));

    /// <summary>A failure with its exception attached — type, HTTP status, the inner chain — and each
    /// exception's own stack, so the log names a call site even when nobody attached a debugger.
    /// Masked like the message.</summary>
    public void Warn(string what, Exception ex) => Write("WARN ", Mask(what) + ": " + Describe(ex));

    /// <summary>A failure with its exception attached, written at error level.</summary>
    public void Error(string what, Exception ex) => Write("ERROR", Mask(what) + ": " + Describe(ex));

    void Write(string level, string text)
    {
        try
        {
            // The limit counts characters before the marker is added, so a cut entry is 16,000
            // characters plus " [cut]".
            if (text.Length > MaxEntryChars) text = text[..MaxEntryChars] + " [cut]";
            // Normalizes CRLF to LF and trims trailing whitespace, then turns each remaining line
            // break into a platform newline plus four spaces, so the continuation lines of a
            // message or stack stay visibly part of one stamped entry.
            var stamped = $"{clock():yyyy-MM-dd HH:mm:ss.fff zzz}  {level}  " +
                          text.Replace("\r\n", "\n").TrimEnd().Replace("\n", Environment.NewLine + "    ")
                          + Environment.NewLine;
            // The cap below is compared against this byte length, not the character length.
            var line = Encoding.UTF8.GetBytes(stamped);

            lock (gate)
            {
                // Called on every write, so a folder removed while the app runs is recreated by
                // the next entry.
                Directory.CreateDirectory(Folder);
                // An empty or missing file is never rolled, so a single entry larger than the cap
                // still lands in the current file on its own. Example: with the 1 MB default
                // (1,048,576 bytes), a 1,048,000-byte file and a 600-byte entry give 1,048,600, so
                // the files roll first and the entry starts a new current file.
                var file = new FileInfo(CurrentFile);
                // Roll *before* the write that would take it over, so no file ever exceeds the cap and
                // no entry is split across two files.
                if (file.Exists && file.Length > 0 && file.Length + line.Length > maxBytes) Roll();
                // Opened once per entry in append mode; sharing read, write and delete lets other
                // readers, including Recent, open the file at the same time, and lets a later roll
                // move or delete it.
                using var stream = new FileStream(CurrentFile, FileMode.Append, FileAccess.Write,
                    FileShare.ReadWrite | FileShare.Delete);
                stream.Write(line);
            }
            // Cleared after every successful write, so it describes only a failure that no success
            // has followed yet.
            LastProblem = null;
        }
        catch (Exception ex)
        {
            // The exception message is masked as well, because an IO error message can name the
            // log's own path.
            LastProblem = ex.GetType().Name + ": " + Mask(ex.Message);
        }
    }

    /// <summary>
    /// With maxFiles 5, this first deletes every zensavik.N.log where N is 4 or more, then moves
    /// .3 to .4, .2 to .3, .1 to .2 and the current file to .1. The highest slot moves first, so no
    /// move overwrites a file that has not yet been shifted.
    /// </summary>
    void Roll()
    {
        // Anything numbered at or past the last slot would be pushed over the cap — count, don't guess from sizes.
        foreach (var path in Directory.EnumerateFiles(Folder, "zensavik.*.log"))
            if (Number(Path.GetFileName(path)) is { } n && n >= maxFiles - 1) TryDelete(path);
        for (var n = maxFiles - 2; n >= 0; n--)
        {
            try { if (File.Exists(Numbered(n))) File.Move(Numbered(n), Numbered(n + 1), overwrite: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* losing one rotation is loss, not a crash */ }
        }
        // If the current file could not be moved, it is deleted so the next append starts a fresh
        // file; if that also fails, the append continues into the old file.
        if (File.Exists(CurrentFile)) TryDelete(CurrentFile);
    }

    /// <summary>
    /// Takes the text between "zensavik." and ".log": "zensavik.3.log" yields 3, while
    /// "zensavik.log" and names whose middle is not an integer, such as "zensavik.old.log", yield
    /// null, and Roll leaves those files alone.
    /// </summary>
    static int? Number(string name)
    {
        // zensavik.{n}.log — anything longer than "zensavik..log" may carry a rotation number.
        return name.Length > "zensavik..log".Length
               && int.TryParse(name["zensavik.".Length..^".log".Length], out var n) ? n : null;
    }

    /// <summary>
    /// Swallows only IO and permission errors; any other exception reaches Write's catch and
    /// becomes LastProblem.
    /// </summary>
    static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Everything the log holds right now, oldest file first. Read under the write lock, from disk.
    /// <paramref name="maxChars"/> caps the total, keeping the <em>end</em> and cutting at a line boundary.
    /// </summary>
    public string Recent(int maxChars = 30_000)
    {
        try
        {
            // parts holds file contents with the oldest first; budget is the running character
            // total that stops the reading once enough text is in hand.
            var parts = new List<string>();
            var budget = 0;
            lock (gate)
                foreach (var path in Files)                            // current file, then .1, .2, …
                {
                    using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete);
                    using var reader = new StreamReader(stream, Encoding.UTF8);
                    var text = reader.ReadToEnd();
                    // Files yields the newest first, so inserting at the front puts the oldest
                    // file first in parts.
                    parts.Insert(0, text);                              // oldest file first
                    budget += text.Length;
                    // Stops after the file that reaches the limit, because older files cannot add
                    // to a tail that is already full.
                    if (budget >= maxChars) break;
                }
            var all = string.Concat(parts);
            if (all.Length <= maxChars) return all;
            // Keeps the last maxChars characters, then drops everything up to and including the
            // first line feed, which removes a partial line; a tail with no line feed is returned
            // whole. Example: with maxChars 30,000 and 45,000 characters read, the last 30,000 are
            // taken and the text before their first line break is cut.
            var tail = all[^maxChars..];
            var cut = tail.IndexOf('\n');
            return cut < 0 ? tail : tail[(cut + 1)..];
        }
        catch (Exception)
        {
            // Any read failure gives an empty string instead of an exception.
            return "";
        }
    }

    // ─── exceptions ───────────────────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// The part of an exception that is safe to write down, the part that decides what happens next, and
    /// the part that says where: type, HRESULT, masked message, the SMTP reply or HTTP status where there is
    /// one, and the stack cleaned to "File:line" — for the exception and up to five inner ones.
    /// </summary>
    public static string Describe(Exception ex)
    {
        var sb = new StringBuilder();
        var depth = 0;
        // Walks at most six exceptions, the one given and up to five inner ones, each reached
        // through Next.
        for (Exception? e = ex; e is not null && depth < 6; e = Next(e), depth++)
        {
            if (depth > 0) sb.Append("\n---> ");
            sb.Append(e.GetType().FullName);
            // Zero is skipped; any other value is printed as eight hex digits, a negative value in
            // its two's-complement form.
            if (e.HResult is not 0)                                    // the OS reason the BCL dropped
                sb.Append($" (0x{e.HResult:X8})");
            // Masked at write time like the rest of the log, whatever the thrower wrote into the sentence.
            sb.Append(": ").Append(Mask(e.Message));
            // The reply detail and the error code are masked too, because server text can repeat
            // addresses or names.
            if (e is MailSendException { Detail: { } reply })
                sb.Append(" [").Append(Mask(reply)).Append(']');
            if (e is CloudException { Status: > 0 } ce)
                sb.Append($" [HTTP {ce.Status}{(ce.Code is null ? "" : ", " + Mask(ce.Code))}]");
            // Each exception's own StackTrace is used; an exception that was never thrown has none
            // and gets no stack lines.
            if (e.StackTrace is { } stack)
                sb.Append('\n').Append(Stack(stack));   // where the exception was *thrown*, one frame per line
        }
        // Only the first inner exception of an AggregateException is followed in full, and the
        // rest are summed up by type name, at most five. Example: an AggregateException with three
        // inner exceptions adds "(and 2 more inner exception(s): " followed by the names of the
        // second and third.
        if (ex is AggregateException { InnerExceptions.Count: > 1 } agg)
            sb.Append($"\n(and {agg.InnerExceptions.Count - 1} more inner exception(s): " +
                      string.Join(", ", agg.InnerExceptions.Skip(1).Take(5).Select(i => i.GetType().Name)) + ")");
        return sb.ToString();
    }

    /// <summary>
    /// An AggregateException that has inner exceptions continues at the first of them rather than
    /// at its InnerException.
    /// </summary>
    static Exception? Next(Exception e)
        => e is AggregateException { InnerExceptions.Count: > 0 } agg ? agg.InnerExceptions[0] : e.InnerException;

    /// <summary>
    /// Stack lines name a source line behind a folder path: "<c>in /path/to/File.cs:line 42</c>". The log
    /// keeps the file name and the line and drops the folders.
    /// </summary>
    static readonly Regex SourcePath = new(@" in (?:[^\r\n]*[\\/])?([^\\/\r\n]+):line (\d+)",
        RegexOptions.Compiled);

    static string Stack(string stack)
        => string.Join("\n", stack.Replace("\r\n", "\n").Split('\n')
            .Where(l => l.Trim().Length > 0)
            .Select(l => SourcePath.Replace(l.Trim(), " in $1:line $2")));   // "at M(…) in /long/path/File.cs:line 42"

    // ─── masking ──────────────────────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// The text patterns that identify what a diagnostic log must never carry; catching it at the *write* is
    /// what lets <see cref="Write"/> mask before the line exists. GUIDs, hex values and ISO timestamps are
    /// matched first so that they are kept as they are.
    /// </summary>
    static readonly Regex Sensitive = new(
        @"(?<keep>\b[0-9A-Fa-f]{8}-(?:[0-9A-Fa-f]{4}-){3}[0-9A-Fa-f]{12}\b|\b0x[0-9A-Fa-f]+\b|\b\d{4}-\d{2}-\d{2}T\d{2}:\d{2}(?::\d{2})?Z?(?!\w))" +
        @"|(?<url>\b(?:https?|ftp)://(?<host>[^\s/'""<>?#]+)[^\s'""<>]*)" +   // userinfo@, then any ?query / #fragment can carry a token or access code
        @"|(?<path>\bfile:/{2,3}[^\s'""<>]+)" +                              // file-URI spelling of a path, before the digit runs take its segments
        @"|(?<quoted>(?<![\w])'[^'\r\n]+'(?![\w])|\""[^\""\r\n]+\""|‘[^’\r\n]+’|“[^”\r\n]+”)" +  // free text a value was put in is the caller's content; parameter-like quotes survive
        @"|(?<email>[^\s'""<>(),;:\[\]]+@[^\s'""<>(),;:\[\]]+)" +            // e-mail addresses
        @"|(?<key>\bSR-?(?:[0-9A-Za-z]{4}-?){4}[0-9A-Za-z]\b)" +             // activation key
        @"|(?<path>(?:\b[A-Za-z]:|\\\\[^\s\\/]+)[\\/][^\r\n'""<>|]*?(?=:\s|['""<>|]|\s*$|\s*\r|\s*\n))" +  // Windows path, spaces allowed, stopping at prose
        @"|(?<path>(?<![\w:/.~])(?:~|/(?:Users|home|private|tmp|var|Volumes|mnt|media|opt|root|run))/[^\s'""<>]*)" + // POSIX path, boundaried so file:///Users keeps its scheme for the file-URI pass
        @"|(?<secret>\beyJ[\w-]+\.[\w-]+\.[\w-]*)" +                          // a JWT
        @"|(?<secret>(?<![\w+/=-])(?=[A-Za-z0-9_+/=-]*\d)(?=[A-Za-z0-9_+/=-]*[A-Za-z])[A-Za-z0-9_+/=-]{24,}(?![\w+/=-]))" + // ≥24 chars mixing digits and letters — what tokens look like
        @"|(?<date>\b\d{1,2}[/.-]\d{1,2}[/.-]\d{2,4}\b)" +                   // numeric dates, before the digit runs take the pieces
        @"|(?<file>[^\s\\/'""<>:|*?]+\.(?:pdf|docx?|docm|dotx|xlsx?|xlsm|xlsb|pptx?|pptm|zip|7z|jpe?g|png|gif|bmp|tiff?|heic|heif|webp|txt|csv|rtf|msg|eml|odt|ods|odp|xml|json)\b)" +  // bare document names
        @"|(?<number>(?<!\w)(?<!\d\.)\+?\d(?:[ -]?\d){5,}(?!\w)(?!\.\d))"    // six-plus digits, not the middle of a decimal
      , RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// What makes a quoted phrase a short parameter rather than a value that was put into the text: a name
    /// in lower camel case, no spaces — <c>zipFileName</c>, <c>inbox</c>.
    /// </summary>
    static readonly Regex ParameterName = new("^[a-z][A-Za-z]{0,30}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The masking pass used for every message, exception text and SMTP/HTTP detail written to the log.
    /// </summary>
    public static string Mask(string text)
    {
        // Null and empty input both return an empty string.
        if (string.IsNullOrEmpty(text)) return "";
        // At each position the regex tries its alternatives in order and takes the first that
        // matches. So a GUID, hex value or ISO timestamp is claimed by keep before the number or
        // date alternatives can split it, and a URL is taken whole before its query can be read as
        // a token or e-mail.
        return Sensitive.Replace(text, m =>
        {
            var groups = m.Groups;
            if (groups["keep"].Success) return m.Value;
            if (groups["url"].Success)                                      // keep only the destination host
            {
                var host = groups["host"];
                var afterUri = host.Index + host.Length - m.Index;
                return m.Value[..(host.Index - m.Index)] + host.Value[(host.Value.LastIndexOf('@') + 1)..]
                       + (m.Value.Length > afterUri ? "/[...]" : "");
            }
            if (groups["quoted"].Success)
            {
                var quoted = m.Value;
                var inner = quoted[1..^1];
                // A quote whose inside looks like a lower camel case name survives, so 'inbox'
                // stays, while 'Quarterly plan' becomes '[text]' with its original quote marks
                // kept.
                return ParameterName.IsMatch(inner) ? quoted : quoted[..1] + "[text]" + quoted[^1];
            }
            if (groups["email"].Success) return "[email]";
            if (groups["key"].Success)   return "[activation key]";
            if (groups["path"].Success)  return "[path]";
            if (groups["secret"].Success) return "[token]";
            if (groups["date"].Success)  return "[date]";
            if (groups["file"].Success)  return "[file]";
            if (groups["number"].Success)                                   // keep the last three: "#482103" -> "[number ending 103]"
            {
                // Collects only the digits, dropping a plus sign, spaces and hyphens; the regex
                // guarantees at least six, so the last three always exist. Example: "1234-5678"
                // gives "12345678" and "[number ending 678]".
                var digits = new string(m.Value.Where(char.IsDigit).ToArray());
                return "[number ending " + digits[^3..] + "]";
            }
            return m.Value;
        });
    }
}
