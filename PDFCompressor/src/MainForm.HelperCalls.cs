/*
 * The main window's members that its other parts call by these names, served by the helper objects
 * of MainForm.Helpers: pages, start tiles, the drop card's layout and the done page's reset through one
 * PageBuilder, and the tray's hand-off listening, close and Send files through one TrayHandlers.
 * Both are made on first use and hold this form. Also the two layout numbers of the check card.
 */
namespace PDFCompressor;

internal sealed partial class MainForm
{
    private PageBuilder? pageBuilder;
    private TrayHandlers? trayHandlers;

    /// <summary>
    /// Set to false each time the done page is hidden, so every visit starts undecided.
    /// </summary>
    private bool decidedRecord;

    /// <summary>The start layout's scale, the same 1.15 every enlarged page is drawn at.</summary>
    private const float startScale = 1.15f;

    /// <summary>The check card's inset inside its frame, in design pixels, matching the 20 it adds to its height.</summary>
    private const int CardY = 10;

    /// <summary>The constructor hands it the content panel, the drop card and the start and done pages as
    /// it builds them.</summary>
    private PageBuilder Builder => pageBuilder ??= new PageBuilder { form = this };

    private TrayHandlers Handlers => trayHandlers ??= new TrayHandlers { form = this };

    private Panel makePage(int i, string title, string? tip = null) => Builder.AddPage(i, title, tip);

    private StartTile tile(string text, string glyph, int tab, Action open) => Builder.AddTile(text, glyph, tab, open);

    private void ReflowDrop() => Builder.CentreDropParts(filesDrop, null!);

    private void UpdateDoneActions() => Builder.ResetCopyRecord(this, EventArgs.Empty);

    /// <summary>Listens for hand-offs from later starts, once.</summary>
    private void StartTray() => Handlers.Listen();

    private void OnClosing(object? sender, FormClosingEventArgs e) => Handlers.Closing(sender, e);

    /// <summary>The tray's Send files: the send wizard, where it was or from the start.</summary>
    private void OpenFileChooser() => Handlers.Open();
}
