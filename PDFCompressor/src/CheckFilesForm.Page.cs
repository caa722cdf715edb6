/*
 * Holds the constants that tie the page to this form, builds the page from its embedded template,
 * and routes what the page posts back. A ready message starts SendFilesAsync, state updates the
 * save button and status, print-ready completes SaveReportAsync's wait, and provenance runs
 * CheckWithOpenAIAsync, whose reply goes back to the page.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using ZensaVik.Core;

namespace PDFCompressor;

partial class CheckFilesForm {
  /// <summary>
  /// Keys each resource under Resources by the path Serve looks up: checkfiles/verify/x.js becomes
  /// /verify/x.js. Built once, on first use.
  /// </summary>
  static readonly Lazy<Dictionary<string, string>> Embedded = new(() => typeof(CheckFilesForm).Assembly.GetManifestResourceNames()
    .Where(n => n.StartsWith(Resources + "/", StringComparison.Ordinal))
    .ToDictionary<string, string, string>(n => n[Resources.Length..].Replace('\\', '/'), n => n, StringComparer.Ordinal));

  /// <summary>The folder the checks are embedded under.</summary>
  internal const string Resources = "checkfiles";
  internal const string Host = "checkfiles.zensavik.example";
  internal const string Origin = "https://" + Host;

  /// <summary>
  /// The version and fingerprint go into the page as well as being compared in CheckEngine, so they
  /// must change together with the engine folder that CheckEngine reads.
  /// </summary>
  const string EngineVersion = CheckFiles.EngineVersion;
  const string EngineFingerprint = CheckFiles.EngineFingerprint;

  /// <summary>
  /// The policy on every response from this app: nothing is fetched, everything the page
  /// needs is here.
  /// </summary>
  const string Policy = "default-src 'self'; script-src 'self' 'wasm-unsafe-eval'; worker-src 'self' blob:; "
    + "style-src 'self'; img-src 'self' blob: data:; media-src 'self' blob:; font-src 'self' data:; "
    + "connect-src 'self' blob: data:; frame-ancestors 'none'; form-action 'self'; base-uri 'none'; object-src 'none'";

  /// <summary>
  /// The checks' page, with the engine version, its fingerprint, the sector, whether the
  /// provenance check is on and the case reference filled in, each HTML-encoded.
  /// </summary>
  string Page() {
    // Each placeholder is replaced wherever it occurs; sector, reference and the constants are
    // HTML-encoded first, and provenance is only ever the literal on or off.
    using var stream = typeof(CheckFilesForm).Assembly.GetManifestResourceStream(Resources + "/index.html")!;
    using var reader = new StreamReader(stream);
    return reader.ReadToEnd()
      .Replace("{{engine}}", WebUtility.HtmlEncode(EngineVersion))
      .Replace("{{fingerprint}}", WebUtility.HtmlEncode(EngineFingerprint))
      .Replace("{{sector}}", WebUtility.HtmlEncode(sector))
      .Replace("{{provenance}}", provenance != null ? "on" : "off")
      .Replace("{{reference}}", WebUtility.HtmlEncode(reference));
  }

  /// <summary>
  /// Messages from the page: it's ready for the files, how far the checks have got, the
  /// findings for a printed report, and requests for a provenance check.
  /// </summary>
  async Task OnMessageAsync(string json) {
    JsonElement message;
    try { message = JsonDocument.Parse(json).RootElement; } catch (JsonException) { return; }
    var type = message.TryGetProperty("type", out var t) ? t.GetString() : null;
    if (type == "ready") {
      await SendFilesAsync();
    } else if (type == "state") {
      int fileTotal = message.GetProperty("files").GetInt32();
      checkedCount = message.GetProperty("checked").GetInt32();
      bool running = message.GetProperty("running").GetBoolean();
      // The button comes on only when the run has stopped with every file checked: 4 of 4 with
      // running false enables it, 3 of 4 leaves it off.
      btnSave.Enabled = !running && checkedCount > 0 && checkedCount == fileTotal;
      // The count shown is the file in progress, capped at the total: with 2 of 5 checked it reads
      // Checking 3 of 5.
      if (running) Status($"Checking {Math.Min(checkedCount + 1, fileTotal)} of {fileTotal}…", false);
      else if (checkedCount > 0) Status("Checked. Save report keeps the findings with the case.", false);
    } else if (type == "print-ready") {
      // With no save waiting, printReady is null or already complete and this does nothing; a
      // reply without json becomes an empty object.
      printReady?.TrySetResult(message.TryGetProperty("json", out var j) ? j.GetString()! : "{}");
    } else if (type == "provenance") {
      await CheckWithOpenAIAsync(message);
    }
  }

  /// <summary>
  /// Asks for a file's provenance (its watermark, its credentials, the model and when it was
  /// generated) and posts the result, or why there is none, back to the page.
  /// </summary>
  async Task CheckWithOpenAIAsync(JsonElement message) {
    // The key is sent back unchanged so the page can pair the reply with its request; a size that
    // isn't a whole number becomes -1, which no file length equals.
    string? key = message.TryGetProperty("key", out var k) ? k.GetString() : null;
    string? name = message.TryGetProperty("name", out var n) ? n.GetString() : null;
    long size = message.TryGetProperty("size", out var s) && s.TryGetInt64(out var v) ? v : -1;
    // The page sends names, not paths: the path is matched back against what was handed over.
    string? path = paths.FirstOrDefault(p => Path.GetFileName(p) == name
      && new FileInfo(p).Length == size);
    object result;
    if (provenance == null || path == null) {
      result = new { type = "provenance-result", key, error = "Check with OpenAI isn't available here." };
    } else {
      try {
        var checked_ = await provenance(path, CancellationToken.None);
        result = new { type = "provenance-result", key,
          result = new { watermark = checked_.Watermark, credentials = checked_.Credentials,
            model = checked_.Model, generatedAt = checked_.GeneratedAt } };
        Diag.Info($"Check files: checked with OpenAI (watermark {checked_.Watermark}, credentials {checked_.Credentials}).");
      } catch (CloudException ex) {
        result = new { type = "provenance-result", key, error = ex.Message };
      } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpRequestException or TaskCanceledException) {
        Diag.Warn("Check files: Check with OpenAI failed", ex);
        result = new { type = "provenance-result", key, error = "OpenAI couldn't check it just now. Try again later." };
      }
    }
    // The form may have closed while the check ran, so the reply is posted only while the form and
    // its browser still exist.
    if (!IsDisposed) web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(result));
  }
}
