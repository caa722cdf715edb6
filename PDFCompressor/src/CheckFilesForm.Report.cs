/*
 * Saves the report in steps that run in order: the page is asked for its findings and has 15
 * seconds to answer, the user picks a PDF path, the page is printed there, and the findings are
 * written beside it as JSON. The page is told printed however the save ends, and the button is
 * turned back on.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using ZensaVik.Core;

namespace PDFCompressor;

partial class CheckFilesForm {
  /// <summary>
  /// Asks the page for its findings, prints the page to a PDF where the user chooses, and
  /// saves the findings as JSON beside it.
  /// </summary>
  async Task SaveReportAsync() {
    // Turned off first, so a second click can't start another save while this one waits.
    btnSave.Enabled = false;
    var core = web.CoreWebView2;
    try {
      printReady = new TaskCompletionSource<string>();
      core.PostWebMessageAsJson("{\"type\":\"print\"}");
      if (await Task.WhenAny(printReady.Task, Task.Delay(TimeSpan.FromSeconds(15))) != printReady.Task) {
        Status("The report couldn't be made. Try again.", true);
        return;
      }
      string json = printReady.Task.Result;
      var started = DateTime.Now;
      string name = Path.ChangeExtension(SavedFiles.RecordName(started, "Check files report",
        reference.Length > 0 ? reference : null), ".pdf");
      string? path = UserFiles.ChooseSavePath(this, "Save the report",
        "PDF (*.pdf)|*.pdf", UserFiles.Folders.RecordsFor(started), name);
      if (path == null) { Status("Not saved.", false); return; }
      var settings = env!.CreatePrintSettings();
      settings.ShouldPrintBackgrounds = true;
      settings.ShouldPrintHeaderAndFooter = false;
      if (!await core.PrintToPdfAsync(path, settings)) {
        Status("The report couldn't be saved there. Choose another folder.", true);
        return;
      }
      // The JSON takes the PDF's name, so report.pdf gets report.json; if it can't be written the
      // PDF still stands and the status names the PDF alone.
      string? jsonPath = Path.ChangeExtension(path, ".json");
      try { await File.WriteAllTextAsync(jsonPath, json); }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
        Diag.Warn("Check files: couldn't save the findings JSON", ex);
        jsonPath = null;
      }
      Diag.Info($"Check files: report saved ({checkedCount} file(s)).");
      Status("Saved " + Path.GetFileName(path) + (jsonPath != null ? ", with the findings as " + Path.GetFileName(jsonPath) + " beside it." : "."), false);
    } finally {
      // A form closed while the folder dialog was open is gone; the page then can't be told.
      try { core.PostWebMessageAsJson("{\"type\":\"printed\"}"); } catch (InvalidOperationException) { }
      btnSave.Enabled = checkedCount > 0;
    }
  }

  /// <summary>
  /// A download from the page asks the user where to save it; cancelling the dialog
  /// cancels the download.
  /// </summary>
  void OnDownload(object? sender, CoreWebView2DownloadStartingEventArgs e) {
    // The deferral holds the download until the dialog, run later on the UI thread, sets a path or
    // cancels; the finally completes it either way.
    var deferral = e.GetDeferral();
    string suggested = Path.GetFileName(e.ResultFilePath);
    BeginInvoke(new Action(() => {
      try {
        string? path = UserFiles.ChooseSavePath(this, "Save the earlier version",
          "PDF (*.pdf)|*.pdf|All files (*.*)|*.*", UserFiles.Folders.RecordsFor(DateTime.Now), suggested);
        if (path == null) { e.Cancel = true; return; }
        e.ResultFilePath = path;
        e.Handled = true;
      } finally { deferral.Complete(); }
    }));
  }
}
