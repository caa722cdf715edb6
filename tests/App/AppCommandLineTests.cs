/*
 * Checks that AppCommandLine.Parse turns an argument list into a command, switches, files in order
 * and a zensavik link, and that InstallOptions.From reads those switches. Each test parses fixed
 * arguments and asserts on the parsed fields.
 */
using ZensaVik.Core;

namespace ZensaVik.Tests.App;

public class AppCommandLineTests
{
    [Fact]
    public void Install_and_uninstall_take_their_switches_and_no_arguments_is_a_plain_run()
    {
        var install = AppCommandLine.Parse(["--install", "--quiet", "--no-desktop", "--no-startup"]);
        Assert.Equal(AppCommand.Install, install.Command);
        Assert.True(install.Quiet && install.NoDesktop && install.NoStartup);
        Assert.False(install.Purge || install.Tray);
        // The two InstallOptions values are true on a plain run and false when --no-desktop and
        // --no-startup are given, so each one reads as the inverse of its switch.
        Assert.Equal(new InstallOptions(false, false), InstallOptions.From(install));

        // The upper-case switch shows that matching ignores case.
        var uninstall = AppCommandLine.Parse(["--UNINSTALL", "--purge"]);
        Assert.Equal(AppCommand.Uninstall, uninstall.Command);
        Assert.True(uninstall.Purge);
        Assert.False(uninstall.Quiet);

        // A null argument list parses like an empty one, giving a plain run with no files and no
        // link.
        var run = AppCommandLine.Parse(null);
        Assert.Equal(AppCommand.Run, run.Command);
        Assert.Empty(run.Files);
        Assert.Null(run.Link);
        Assert.Equal(new InstallOptions(true, true), InstallOptions.From(run));
    }

    [Fact]
    public void Files_keep_their_order_and_an_unknown_switch_is_neither_a_file_nor_a_command()
    {
        // "--print" is an unknown switch, so it is dropped. The two files come back in their
        // original order, and the one with a space stays a single entry.
        var c = AppCommandLine.Parse(["--tray", @"C:\scans\a.pdf", "--print", "b report.docx"]);
        Assert.True(c.Tray);
        Assert.Equal(AppCommand.Run, c.Command);
        Assert.Equal([@"C:\scans\a.pdf", "b report.docx"], c.Files);
    }

    [Fact]
    public void A_zensavik_link_gives_its_verb_and_a_records_out_link_is_kept_whole()
    {
        var received = AppCommandLine.Parse(["zensavik:received/"]);
        Assert.Equal("received", received.Link);
        Assert.Null(received.RecordsOutLink);
        Assert.Empty(received.Files);

        // The mixed-case scheme is still recognised. The whole text, fragment included, comes back
        // as RecordsOutLink, while Link holds only the verb.
        var link = "ZensaVik:records-out/AbCdEfGhIjKlMnOpQrStUv#hash.key";
        var records = AppCommandLine.Parse([link]);
        Assert.Equal(RecordsOutLink.Verb, records.Link);
        Assert.Equal(link, records.RecordsOutLink);
        Assert.Empty(records.Files);
    }
}
