/*
 * Shows the privacy guide HTML from PrivacyGuide.Html in an embedded WebBrowser, with a bottom bar
 * to print it, save a copy or close. Once the first page has loaded, every navigation is
 * cancelled, and only a #fragment link is turned into a scroll to the element with that id.
 * FitToScreen is static and is also called from other dialogs' Load handlers.
 */
using System.Drawing;
using ZensaVik.Core;

namespace PDFCompressor;

/// <summary>
/// The privacy guide, in a window that belongs to ZensaVik.
///
/// It stays inside the app: in-page links are followed, other navigation is not, and the
/// browser's own menu is off.
/// </summary>
internal sealed class GuideForm : Form
{
    /// <summary>
    /// Fits a form to the working area of the screen it (or its owner) is on, centres it
    /// there, and applies the modern style.
    /// </summary>
    public static void FitToScreen(Form f)
    {
        Form owner = f.Owner ?? f;
        System.Drawing.Rectangle area = Screen.FromControl(owner).WorkingArea;

        // The minimum size is clamped first, because a Size below MinimumSize would be pushed back
        // up to it.
        f.MinimumSize = new Size(Math.Min(f.MinimumSize.Width, area.Width), Math.Min(f.MinimumSize.Height, area.Height));
        // For example, a 1200x900 form on a 1024x728 working area becomes 1024x728 and is then
        // placed at the area's top-left corner.
        f.Size = new Size(Math.Min(f.Width, area.Width), Math.Min(f.Height, area.Height));

        // Where the form would go, but on this screen. Without it, a dialog opened from a
        // window on a bigger display than this one - or whose saved position is wider than
        // the screen it now sits on - is centred past the right edge and its lower half
        // falls off it, where there is nothing to grab to drag it back.
        f.Location = new Point(
            area.Left + (area.Width - f.Width) / 2,
            area.Top + (area.Height - f.Height) / 2);
        Modern.Apply(f);
    }

    private readonly WebBrowser browser = new WebBrowser();

    public GuideForm(AppSettings settings)
    {
        Text = settings.Words.HealthGuides ? "Privacy guide for health reception" : "Privacy guide";
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Font = new Font("Segoe UI", 9.5f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(860, 720);
        MinimumSize = new Size(640, 480);
        StartPosition = FormStartPosition.CenterScreen;

        // As wide as the client area, so the right-anchored Close keeps its place when the bar docks.
        Panel bar = new Panel { Dock = DockStyle.Bottom, Height = 52, Width = 860 };
        PillButton print = new() { Text = "Print...", Size = new Size(100, 32), Location = new Point(12, 10), Anchor = AnchorStyles.Top | AnchorStyles.Left };
        PillButton save  = new() { Text = "Save a copy...", Size = new Size(120, 32), Location = new Point(120, 10), Anchor = AnchorStyles.Top | AnchorStyles.Left };
        PillButton close = new() { Text = "Close", Size = new Size(100, 32), Anchor = AnchorStyles.Top | AnchorStyles.Right, DialogResult = DialogResult.Cancel };
        // The button's x is worked out from the 860 client width. With its right anchor, it then
        // stays 12px from the right edge as the form resizes.
        close.Location = new Point(ClientSize.Width - close.Width - 12, 10);
        bar.Controls.AddRange(new Control[] { print, save, close });
        CancelButton = close;

        browser.Dock = DockStyle.Fill;
        browser.IsWebBrowserContextMenuEnabled = false;   // no view source, save page, print...
        browser.AllowWebBrowserDrop = false;
        browser.ScriptErrorsSuppressed = true;

        // In-page links only (the contents list).
        bool loaded = false;
        // loaded becomes true only after the first document finishes.
        browser.DocumentCompleted += (_, _) => loaded = true;
        browser.DocumentText = PrivacyGuide.Html(settings);
        browser.Navigating += (_, e) =>
        {
            // The navigation that loads the guide itself happens while loaded is still false, so
            // it is let through.
            if (!loaded) return;
            // After loading, every navigation is cancelled, so links to other pages do nothing.
            e.Cancel = true;
            string fragment = e.Url.Fragment.TrimStart('#');
            // A link with no fragment, or just "#", only cancels.
            if (fragment.Length == 0) return;
            browser.Document?.GetElementById(fragment)?.ScrollIntoView(true);
        };

        Controls.Add(browser);
        Controls.Add(bar);

        Load += (_, _) => FitToScreen(this);

        // Mono's WebBrowser can't print; there the saved copy is printed instead.
        print.Click += (_, _) => { try { browser.ShowPrintDialog(); } catch (NotImplementedException) { MessageBox.Show(this, "Printing isn't available here. Save a copy and print that.", Text); } };

        save.Click += (_, _) =>
        {
            using SaveFileDialog dlg = new() { Filter = "Web page (*.html)|*.html", FileName = settings.Words.HealthGuides ? "Health Reception Privacy Guide.html" : "ZensaVik Privacy Guide.html", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) };
            if (dlg.ShowDialog(this) == DialogResult.OK)
                File.WriteAllText(dlg.FileName, PrivacyGuide.Html(settings));
        };
    }
}
