using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using ZensaVik.CloudStub;
using ZensaVik.Core.Updates;
using ZensaVik.Platform.Windows;

namespace ZensaVik.Tests.Install;

/// <summary>
/// The program's own command lines, run as a person runs them (`mono PDFCompressor.exe --install …`) with a
/// throwaway HOME, so its per-user folders and Mono's registry land in a temporary home; and Check for updates
/// through UpdateService against the cloud stand-in's manifest.
/// </summary>
public sealed class InstallTests : IDisposable
{
    private readonly string home = Path.Combine(Path.GetTempPath(), "zv-install-" + Guid.NewGuid().ToString("N"));
    private static readonly string Program = Path.Combine(AppContext.BaseDirectory, "PDFCompressor.exe");

    public InstallTests() => Directory.CreateDirectory(home);

    public void Dispose() => Directory.Delete(home, true);

    private string Local(string path) => Path.Combine(home, ".local", "share", path);
    private string InstalledExe => Local("Programs/ZensaVik/ZensaVik.exe");
    private string Log => File.ReadAllText(Local("ZensaVik/Logs/zensavik.log"));

    /// <summary>Runs the exe under Mono with this test's HOME; returns the exit code.</summary>
    private int Run(string exe, params string[] args)
    {
        var start = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")))
        { UseShellExecute = false, WorkingDirectory = home };
        start.EnvironmentVariables["HOME"] = home;
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        start.EnvironmentVariables.Remove("XDG_DATA_HOME");
        start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
        using var process = Process.Start(start)!;
        Assert.True(process.WaitForExit(120_000), "the program didn't end");
        return process.ExitCode;
    }

    /// <summary>A value as Mono's registry keeps it for this HOME (key folders in lower case), or null.</summary>
    private string? Entry(string key, string name)
    {
        var file = Path.Combine(home, ".mono", "registry", "CurrentUser", key.ToLowerInvariant().Replace('\\', '/'), "values.xml");
        return File.Exists(file)
            ? XDocument.Load(file).Root!.Elements("value").FirstOrDefault(v => (string?)v.Attribute("name") == name)?.Value
            : null;
    }

    [Fact]
    public void Quiet_install_puts_the_exe_and_its_entries_in_place_and_the_installed_copy_uninstalls_itself_with_purge()
    {
        Assert.Equal(0, Run(Program, "--install", "--quiet", "--no-desktop"));
        Assert.True(File.Exists(InstalledExe));
        Assert.Equal("1.0.0", Entry(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZensaVik", "DisplayVersion"));
        Assert.Equal($"\"{InstalledExe}\" --tray", Entry(@"Software\Microsoft\Windows\CurrentVersion\Run", "ZensaVik"));
        Assert.Equal($"\"{InstalledExe}\" \"%1\"", Entry(@"Software\Classes\zensavik\shell\open\command", ""));
        Assert.True(File.Exists(Path.Combine(home, ".config/Microsoft/Windows/Start Menu/Programs/ZensaVik.lnk")));
        Assert.False(File.Exists(Path.Combine(home, "Desktop/ZensaVik.lnk")));
        Assert.Contains("Installed for this user from the command line (desktop False, start with Windows True).", Log);

        // The entry's quiet uninstall, with purge: the installed copy runs on its own and takes everything with it.
        var roaming = Path.Combine(home, ".config", "ZensaVik");
        Directory.CreateDirectory(roaming);
        File.WriteAllText(Path.Combine(roaming, "marker.txt"), "x");
        Assert.Equal(0, Run(InstalledExe, "--uninstall", "--quiet", "--purge"));
        Assert.False(Directory.Exists(Path.GetDirectoryName(InstalledExe)));
        Assert.Null(Entry(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZensaVik", "DisplayVersion"));
        Assert.Null(Entry(@"Software\Microsoft\Windows\CurrentVersion\Run", "ZensaVik"));
        Assert.Null(Entry(@"Software\Classes\zensavik\shell\open\command", ""));
        Assert.False(Directory.Exists(Local("ZensaVik")));
        Assert.False(Directory.Exists(roaming));
    }

    [Fact]
    public void An_install_that_cant_place_the_exe_ends_with_1_and_says_why()
    {
        Directory.CreateDirectory(Local("Programs"));
        File.WriteAllText(Local("Programs/ZensaVik"), "a file where the install folder goes");
        Assert.Equal(1, Run(Program, "--install", "--quiet"));
        Assert.Contains("Install from the command line failed: ZensaVik couldn't be installed: ", Log);
        Assert.Null(Entry(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZensaVik", "DisplayVersion"));
    }

    [Fact]
    public void Machine_modes_end_at_their_own_exit_code_and_log_line_in_IT_install_folder()
    {
        // Run as root here, which passes the elevation check; IT's folder is where the machine's key says.
        using var machine = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\ZensaVik");
        machine.SetValue("InstallFolder", home);
        machine.Flush();
        try
        {
            Assert.Equal(1, Run(Program, "--machine-update"));
            Assert.Equal(1, Run(Program, "--machine-updater", "install"));
            Assert.Equal(2, Run(Program, "--machine-updater"));
            Assert.Equal(0, Run(Program, "--close-for-update"));
            var log = File.ReadAllText(Path.Combine(home, "Updates", "zensavik.log"));
            Assert.Contains("Machine update: not started from IT's install, so nothing to do.", log);
            Assert.Contains("Machine updater: install failed", log);
        }
        finally { machine.DeleteValue("InstallFolder", false); machine.Flush(); }
    }

    /// <summary>A signature check that reports the file signed by the publisher, as version 9.9.9.</summary>
    private sealed class Signed : IAuthenticode
    {
        public AuthenticodeResult Check(string path) =>
            new(true, 0, true, new X500DistinguishedName($"CN={UpdateVerifier.Publisher}, O={UpdateVerifier.Publisher}"), "9.9.9.0");
    }

    [Fact]
    public async Task Check_for_updates_finds_the_stand_ins_newer_version_and_only_a_verified_download_waits_to_install()
    {
        using var server = new CloudServer();
        var url = server.Start(0, Path.Combine(home, "cloud"));
        byte[] package = [.. Enumerable.Range(0, 50_000).Select(i => (byte)i)];
        server.PublishUpdate("9.9.9", package, "Faster");
        var source = UpdateSource.From(url + "/windows/latest.json", out _);
        UpdateService Service(IAuthenticode authenticode, string name) => new(new UpdateClient(source),
            new UpdateStateStore(Path.Combine(home, name + ".json")), authenticode, Path.Combine(home, name),
            SemVersion.Parse("1.0.0")!, installed: true, policy: () => new UpdatePolicy(AutoUpdateMode.On, false, false));

        // Here Windows' signature check can't run: the code's own refusal, the download deleted, a failure kept.
        var refused = await Service(new WindowsAuthenticode(), "unsigned").CheckAsync(UpdateTrigger.Menu, CancellationToken.None);
        Assert.Equal(CheckOutcome.DownloadFailed, refused.Outcome);
        Assert.StartsWith("the signature couldn't be checked", refused.Problem);
        Assert.Equal("9.9.9", refused.Manifest!.Version.ToString());
        Assert.Empty(Directory.GetFiles(Path.Combine(home, "unsigned")));
        Assert.Contains("9.9.9", File.ReadAllText(Path.Combine(home, "unsigned.json")));

        var signed = Service(new Signed(), "signed");
        var ready = await signed.CheckAsync(UpdateTrigger.Menu, CancellationToken.None);
        Assert.Equal(CheckOutcome.Ready, ready.Outcome);
        Assert.Equal(package, File.ReadAllBytes(ready.Pending!.File));
        Assert.Equal(["Faster"], signed.State.Pending!.Notes);
    }
}
