/*
 * Shows a status line, in warning colours when problem is true.
 */
using Microsoft.Web.WebView2.Core;
using ZensaVik.Core;

namespace PDFCompressor;

partial class CheckFilesForm {
  void Status(string text, bool problem) {
    lblStatus.Text = text;
    lblStatus.ForeColor = problem ? Look.WarnInk : Look.Slate;
  }
}
