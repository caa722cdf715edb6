/*
 * Builds the list of files for the page once it says it's ready. The received records and each
 * file's SHA-256 are read off the UI thread; each lowercase hex hash is looked up in the records,
 * and the page gets the file's name, its /files/ address, its last-write time in Unix milliseconds
 * and any arrival verdict. With no records, no file is hashed.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using ZensaVik.Core;

namespace PDFCompressor;

partial class CheckFilesForm {
  /// <summary>
  /// Hands the page the files to check: each one's name, the address it's served at, when
  /// it was last written, and whether its hash matches a record of what was received.
  /// </summary>
  async Task SendFilesAsync() {
    var files = await Task.Run(() => {
      IReadOnlyList<ReceivedRecord> mine = Array.Empty<ReceivedRecord>();
      try { mine = records?.Invoke() ?? mine; }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) {
        Diag.Warn("Check files: couldn't read the received records", ex);
      }
      return paths.Select((p, i) => {
        object? arrival = null;
        try {
          if (mine.Count > 0) {
            using var stream = File.OpenRead(p);
            var result = CheckFiles.Arrival(Convert.ToHexStringLower(SHA256.HashData(stream)), mine);
            // The lookup's first item picks the tone, ok or warn, and its second is the text
            // shown; a null result leaves arrival null for that file.
            if (result is { } r) arrival = new { tone = r.Item1 ? "ok" : "warn", text = r.Item2 };
          }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
          Diag.Warn("Check files: couldn't read a file", ex);
        }
        return new {
          name = Path.GetFileName(p),
          url = $"{Origin}/files/{i}",
          lastModified = new DateTimeOffset(File.GetLastWriteTimeUtc(p)).ToUnixTimeMilliseconds(),
          arrival,
        };
      }).ToList();
    });
    if (web.IsDisposed) return;
    web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "files", files }));
    Diag.Info($"Check files: {paths.Count} file(s) handed to the checks (engine {EngineVersion}).");
  }
}
