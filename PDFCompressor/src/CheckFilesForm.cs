/*
 * Hosts WebView2 in a dialog that first compares the embedded engine with its pinned fingerprint,
 * then starts the browser with its own data folder and opens an https origin that only this form
 * answers. Every request from the page goes through Serve, which returns the generated page, a
 * user's file by its index in paths, or an embedded resource, all with the same headers.
 * Navigation elsewhere is cancelled, and new windows are swallowed except map links. The page runs
 * the checks; the form reacts to its messages, which start only after StartAsync has run on Shown.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using ZensaVik.Core;
using ZensaVik.Contracts;

namespace PDFCompressor;

/// <summary>
/// Check files. The user's files are read and checked on this PC by the checks in a
/// WebView2 control served entirely from this executable (the page, its engine and the
/// wasm), so that nothing is fetched from a network. The content security policy on every
/// response allows connections to the page's own origin only. The provenance check runs
/// on demand. The engine's fingerprint is verified against the embedded bytes before the
/// checks run. The findings are saved beside the report.
/// </summary>
sealed partial class CheckFilesForm : Form {
  /// <summary>
  /// A file's position in this list is the index in its /files/ address, and the list doesn't
  /// change while the form is open.
  /// </summary>
  readonly IReadOnlyList<string> paths;
  readonly string reference;
  readonly string sector;
  /// <summary>
  /// Invoked on a worker thread by SendFilesAsync each time the page says it's ready, so the
  /// records are read then, not here.
  /// </summary>
  readonly Func<IReadOnlyList<ReceivedRecord>> records;
  /// <summary>
  /// Null turns the provenance check off: the page is told "off" and any request for it gets an
  /// error reply.
  /// </summary>
  readonly Func<string, CancellationToken, Task<ProvenanceCheckResponse>>? provenance;
  // It paints through Windows' user32, so elsewhere it stays hidden and the checks end at their message.
  readonly WebView2 web = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.White, Visible = OperatingSystem.IsWindows() };
  readonly PillButton btnSave = new("Save report", true) { Enabled = false };
  readonly Label lblStatus = new() { AutoSize = false, ForeColor = Look.Slate,
    TextAlign = ContentAlignment.MiddleLeft };
  /// <summary>
  /// Set in StartAsync before Navigate, so Serve, Respond and SaveReportAsync can use it with !
  /// once the page is loading.
  /// </summary>
  CoreWebView2Environment? env;
  TaskCompletionSource<string>? printReady;
  /// <summary>
  /// The last count the page reported; zero until the first state message, which keeps Save report
  /// off.
  /// </summary>
  int checkedCount;

  public CheckFilesForm(IReadOnlyList<string> paths, string title, string reference, string sector,
                        Func<IReadOnlyList<ReceivedRecord>> records,
                        Func<string, CancellationToken, Task<ProvenanceCheckResponse>>? provenance = null) {
    this.provenance = provenance;
    this.paths = paths;
    this.reference = reference ?? "";
    this.sector = sector;
    this.records = records;
    Load += (_, _) => Modern.Apply(this);
    Text = "Check files";
    try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
    Font = new Font("Segoe UI", 9.5f);
    AutoScaleMode = AutoScaleMode.Dpi;
    StartPosition = FormStartPosition.CenterParent;
    BackColor = Color.White;
    var work = Screen.FromPoint(Cursor.Position).WorkingArea;
    // Fits the screen under the cursor with 20 pixels spare on each side: on a 1366×728 working
    // area the window is 1180×688.
    Size = new Size(Math.Min(1180, work.Width - 40), Math.Min(880, work.Height - 40));
    MinimumSize = new Size(760, 520);

    var head = new Panel { Dock = DockStyle.Top, Height = (int)(Font.Height * 3.9), BackColor = Color.White };
    var heading = new WindowHeading("Check files", $"{title}  ·  {paths.Count} {(paths.Count == 1 ? "file" : "files")}  ·  checked on this PC, never uploaded", "\uE721") {
      Font = Font, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top,
    };
    head.Controls.Add(heading);
    head.Layout += (_, _) => heading.Bounds = new Rectangle(18, (int)(Font.Height * 0.5),
      head.ClientSize.Width - 36, (int)(Font.Height * 3.1));
    var line = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Look.Line };
    var foot = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = Look.Soft };
    var close = new PillButton { Text = "Close", DialogResult = DialogResult.Cancel, Size = new Size(90, 32),
      Anchor = AnchorStyles.Right | AnchorStyles.Top };
    btnSave.Size = new Size(130, 32);
    btnSave.Anchor = AnchorStyles.Right | AnchorStyles.Top;
    lblStatus.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
    foot.Controls.AddRange([lblStatus, btnSave, close]);
    foot.Layout += (_, _) => {
      close.Location = new Point(foot.ClientSize.Width - close.Width - 20, 13);
      btnSave.Location = new Point(close.Left - btnSave.Width - 10, 13);
      lblStatus.SetBounds(20, 8, Math.Max(100, btnSave.Left - 32), 42);
    };
    CancelButton = close;
    // Docked controls are laid out from the last added to the first, so foot and head claim the
    // edges first and web, added first, fills what is left.
    Controls.Add(web);
    Controls.Add(line);
    Controls.Add(head);
    Controls.Add(foot);

    btnSave.Click += async (_, _) => await SaveReportAsync();
    Shown += async (_, _) => await StartAsync();
    FormClosed += (_, _) => web.Dispose();
  }

  /// <summary>
  /// The engine each file's checks run with. A copy broken after the pin no longer yields
  /// the pinned fingerprint and the checks don't run at all.
  /// </summary>
  static readonly Lazy<string?> EngineProblem = new(CheckEngine);

  /// <summary>
  /// Gathers every embedded resource under the pinned engine folder, named by its path below that
  /// folder, and fingerprints the set. Returns null when the result equals EngineFingerprint and a
  /// reason otherwise; an empty set is reported as missing rather than fingerprinted.
  /// </summary>
  static string? CheckEngine() {
    var assembly = typeof(CheckFilesForm).Assembly;
    const string prefix = "checkfiles/verify/engine/1.2.0/";
    var files = new List<(string Name, byte[] Bytes)>();
    foreach (var name in assembly.GetManifestResourceNames()) {
      var key = name.Replace('\\', '/');
      if (!key.StartsWith(prefix, StringComparison.Ordinal)) continue;
      using var s = assembly.GetManifestResourceStream(name)!;
      using var ms = new MemoryStream();
      s.CopyTo(ms);
      // Only the part after the prefix is kept, so a resource ending in engine/1.2.0/a.wasm enters
      // the fingerprint as a.wasm.
      files.Add((key[prefix.Length..], ms.ToArray()));
    }
    if (files.Count == 0) return "engine 1.2.0 isn't in this build.";
    var fingerprint = CheckFiles.Fingerprint(files);
    return fingerprint == EngineFingerprint
      ? null
      : $"engine {EngineVersion} gives fingerprint {fingerprint}, not {EngineFingerprint}.";
  }

  /// <summary>
  /// Starts WebView2 with the app's own data folder, locks its settings down, serves every
  /// request from this executable and navigates to the checks' page.
  /// </summary>
  async Task StartAsync() {
    // Through the Lazy, the hashing runs on the first opening only; a mismatch closes the window
    // before WebView2 starts.
    if (EngineProblem.Value is { } engineProblem) {
      Diag.Warn("Check files: " + engineProblem);
      MessageBox.Show(this, "The checks in this copy of ZensaVik are damaged, so they can't run. Install ZensaVik again.",
        Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
      Close();
      return;
    }
    string? runtime = null;
    // An absent runtime can show up as an exception or as an empty version string, so both reach
    // the same test below.
    try { runtime = CoreWebView2Environment.GetAvailableBrowserVersionString(); }
    catch (WebView2RuntimeNotFoundException) { /* the message below says so */ }
    if (string.IsNullOrEmpty(runtime)) {
      Diag.Warn("Check files: the WebView2 Runtime isn't installed.");
      MessageBox.Show(this,
        "Check files needs the Microsoft Edge WebView2 Runtime, which isn't on this PC. Ask IT to install it. It's free from Microsoft and already on most Windows 10 and 11 PCs.",
        Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
      Close();
      return;
    }
    Status("Starting the checks…", false);
    try {
      var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZensaVik", "WebView2");
      env = await CoreWebView2Environment.CreateAsync(null, folder);
      await web.EnsureCoreWebView2Async(env);
    } catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or InvalidOperationException
      or System.Runtime.InteropServices.COMException or UnauthorizedAccessException) {
      Diag.Warn("Check files: WebView2 didn't start", ex);
      MessageBox.Show(this, $"The checks couldn't start on this PC ({ex.Message}).", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
      Close();
      return;
    }
    var core = web.CoreWebView2;
    core.Settings.AreDevToolsEnabled = false;
    core.Settings.AreDefaultContextMenusEnabled = false;
    core.Settings.AreHostObjectsAllowed = false;
    core.Settings.IsStatusBarEnabled = false;
    core.Settings.IsGeneralAutofillEnabled = false;
    core.Settings.IsPasswordAutosaveEnabled = false;
    core.Settings.AreBrowserAcceleratorKeysEnabled = false;
    // The * filter with All sends every request the page makes to Serve, which always sets a
    // response, so none go to the network.
    core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
    core.WebResourceRequested += Serve;
    core.NavigationStarting += (_, e) => {
      if (!e.Uri.StartsWith(Origin + "/", StringComparison.Ordinal)) e.Cancel = true;
    };
    core.NewWindowRequested += (_, e) => {
      // Handled stops WebView2 opening a window of its own; only an https link to the one named
      // host with a path under /maps goes to the user's browser, and anything else is dropped.
      e.Handled = true;
      if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)
          && uri.Scheme == "https" && uri.Host == "www.google.com"
          && uri.AbsolutePath.StartsWith("/maps", StringComparison.Ordinal)) {
        try { ZensaVik.Platform.Windows.Shell.OpenUrl(uri.AbsoluteUri); }
        catch (Exception ex) { Diag.Warn("Check files: couldn't open Google Maps", ex); }
      }
    };
    core.DownloadStarting += OnDownload;
    core.WebMessageReceived += async (_, e) => await OnMessageAsync(e.WebMessageAsJson);
    // Navigating last puts every handler in place before the first request; the page then posts
    // ready, which starts SendFilesAsync.
    core.Navigate(Origin + "/");
  }

  /// <summary>
  /// Everything the page can load comes from this executable or from the files the user
  /// handed over: the page itself, the files by their index, and the embedded checks. Every
  /// response carries the code's own content security policy.
  /// </summary>
  void Serve(object? sender, CoreWebView2WebResourceRequestedEventArgs e) {
    if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var uri)
        || uri.Host != Host || uri.Scheme != "https") {
      e.Response = env!.CreateWebResourceResponse(null, 403, "Forbidden", "");
      return;
    }
    var path = Uri.UnescapeDataString(uri.AbsolutePath);
    try {
      if (path == "/") { Respond(e, 200, new MemoryStream(Encoding.UTF8.GetBytes(Page())), "text/html; charset=utf-8"); return; }
      // The digits after /files/ pick a file by index; a non-number or an index out of range, such
      // as /files/3 with three files, falls through to the embedded lookup.
      if (path.StartsWith("/files/", StringComparison.Ordinal) && int.TryParse(path.AsSpan(7), out var n)
          && n >= 0 && n < paths.Count) {
        // The stream becomes the response body and isn't disposed here; FileShare.Read lets other
        // programs keep reading the file.
        Respond(e, 200, new FileStream(paths[n], FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous),
          "application/octet-stream");
        return;
      }
      // Anything else is served only from the embedded checks, and only to GETs.
      var file = e.Request.Method == "GET" && Embedded.Value.TryGetValue(path, out string? resource)
        ? typeof(CheckFilesForm).Assembly.GetManifestResourceStream(resource) : null;
      if (file != null) Respond(e, 200, file, ContentType(path));
      else Respond(e, path == "/verify/places" ? 503 : 404, null, "text/plain");
    } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
      // The file was in the list when checking began and has gone since (a slow network location).
      Diag.Warn("Check files: couldn't read a file to check", ex);
      Respond(e, 404, null, "text/plain");
    }
  }

  /// <summary>
  /// Every response, errors included, carries the content type, Policy, no-store and nosniff. The
  /// reason text is OK for 200, Not Found for 404 and Unavailable for anything else, such as 503.
  /// </summary>
  void Respond(CoreWebView2WebResourceRequestedEventArgs e, int status, Stream? body, string type)
    => e.Response = env!.CreateWebResourceResponse(body, status, status == 200 ? "OK" : status == 404 ? "Not Found" : "Unavailable",
      $"Content-Type: {type}\r\nContent-Security-Policy: {Policy}\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff");

  /// <summary>
  /// The type comes from the extension alone, ignoring case, so .WASM is served as
  /// application/wasm; anything unlisted goes out as octet-stream.
  /// </summary>
  static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch {
    ".js" or ".mjs" => "text/javascript",
    ".css" => "text/css",
    ".wasm" => "application/wasm",
    ".json" => "application/json",
    ".woff2" => "font/woff2",
    ".txt" => "text/plain; charset=utf-8",
    ".html" => "text/html; charset=utf-8",
    _ => "application/octet-stream",
  };
}
