using System.Reflection;
using System.Windows.Forms;
using ZensaVik.Core;
using ZensaVik.Platform.Windows;

namespace ZensaVik.Tests.App;

/// <summary>
/// The main window, built as Program builds it and run on its own UI thread under Xvfb, with this
/// user's folders in a throwaway place. Its start dialogs (setup wizard, practice, who, email) are
/// already answered in its settings, so Shown goes straight on to the start page.
/// </summary>
public sealed class StartTests : IDisposable
{
    private static readonly Assembly Program = Assembly.Load("PDFCompressor");
    private static readonly BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    private readonly string folder = Path.Combine(Path.GetTempPath(), "zv-start-" + Guid.NewGuid().ToString("N"));
    private readonly string? dataWas = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string? configWas = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private Form form = null!;
    private Thread ui = null!;

    public StartTests()
    {
        // LocalApplicationData and ApplicationData follow these under Mono, so the user folder,
        // the single-instance lock and the settings start empty here.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(folder, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(folder, "config"));
    }

    public void Dispose()
    {
        if (ui.IsAlive) { form.BeginInvoke(new Action(Application.ExitThread)); ui.Join(10_000); }
        var appStart = Program.GetType("PDFCompressor.AppStart")!;
        ((SingleInstance?)appStart.GetProperty("Instance", Any)!.GetValue(null))?.Dispose();
        appStart.GetProperty("Instance", Any)!.SetValue(null, null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataWas);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configWas);
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    /// <summary>new MainForm(args) and Application.Run on an STA thread; returns once it has been shown.</summary>
    private void Open(bool firstInstance = false)
    {
        if (firstInstance)
            Program.GetType("PDFCompressor.AppStart")!.GetProperty("Instance", Any)!.SetValue(null, SingleInstance.TryBecomeFirst());
        var shown = new ManualResetEventSlim();
        Exception? failed = null;
        ui = new Thread(() =>
        {
            try
            {
                form = (Form)Activator.CreateInstance(Program.GetType("PDFCompressor.MainForm")!, Any, null, [Array.Empty<string>()], null)!;
                var settings = (AppSettings)Field("settings");
                settings.SetupDone = settings.WhoAsked = settings.MailAccountOffered = true;
                settings.PracticeName = "Hill Street Medical";
                settings.PracticePhone = "(07) 5555 1234";
                form.Shown += (_, _) => shown.Set();
                Application.Run(form);
            }
            catch (Exception e) { failed = e; shown.Set(); }
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(shown.Wait(60_000), "the main window was never shown");
        Assert.Null(failed);
    }

    private object Field(string name) => form.GetType().GetField(name, Any)!.GetValue(form)!;

    private T OnUi<T>(Func<T> read) => (T)form.Invoke(read);

    [Fact]
    public void The_main_window_opens_on_the_start_page_with_its_tiles()
    {
        Open();

        Assert.Equal(9, OnUi(() => (int)Field("page")));
        var tiles = OnUi(() => new[] { "sendTile", "requestTile", "receivedTile", "revokeTile", "callerTile", "guideTile" }
            .Select(n => (Control)Field(n)).Where(t => t.Visible).Select(t => t.Text).ToList());
        Assert.Equal(["&Send files", "&Request files", "R&eceived files", "Re&voke link", "Code by p&hone", "&Privacy guide"], tiles);
    }

    [Fact]
    public void A_second_start_hands_its_files_and_links_to_the_first_which_answers_close_busy_while_a_window_is_open()
    {
        Open(firstInstance: true);
        var pdf = Path.Combine(folder, "letter for jo.pdf");
        File.WriteAllText(pdf, "%PDF-1.4\n%%EOF\n");
        string? Second(params string[] args) => SingleInstance.Send(AppInstance.FromCommandLine(AppCommandLine.Parse(args)), 5000);

        // The files go into the send wizard, which opens on its first page.
        Assert.Equal("ok", Second(pdf));
        Assert.Equal(0, OnUi(() => (int)Field("page")));
        var files = OnUi(() => ((System.Collections.IEnumerable)form.GetType().GetProperty("Files", Any)!.GetValue(form)!).Cast<object>()
            .Select(f => (string)f.GetType().GetProperty("FilePath")!.GetValue(f)!).ToList());
        Assert.Equal([pdf], files);

        // zensavik:received is answered at once and opens Received; while it is open, the
        // installer's close is refused.
        Assert.Equal("ok", Second("zensavik:received"));
        Assert.True(SpinWait.SpinUntil(() => OnUi(() => Application.OpenForms.Count) > 1, 30_000), "Received never opened");
        Assert.Equal(CloseAnswer.Busy, new RunningZensaVik().AskToClose());

        // With Received closed, the close goes ahead and the window's thread ends.
        form.BeginInvoke(new Action(() => Application.OpenForms[1]!.Close()));
        Assert.True(SpinWait.SpinUntil(() => OnUi(() => Application.OpenForms.Count) == 1, 30_000));
        Assert.Equal("ok", SingleInstance.Send(new AppInstance.Message("close", []), 5000));
        Assert.True(ui.Join(30_000), "the running copy didn't close");
    }
}
