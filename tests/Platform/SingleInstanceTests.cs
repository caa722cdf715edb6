/*
 * Tests the single-running-copy mechanism and the message format between copies. While the first
 * owner is alive, any further claim is refused. A message sent by a second copy reaches the
 * owner's Listen handler, and the handler's return value comes back to the sender. Disposing the
 * owner frees the claim. Command lines turn into a command plus files, then are encoded, decoded
 * and compared.
 */
using ZensaVik.Core;
using ZensaVik.Platform.Windows;

namespace ZensaVik.Tests.Platform;

public class SingleInstanceTests
{
    [Fact]
    public void A_second_owner_is_refused_and_its_message_reaches_the_first_which_lets_go_on_dispose()
    {
        var first = SingleInstance.TryBecomeFirst();
        Assert.NotNull(first);
        var received = new TaskCompletionSource<AppInstance.Message>();
        // The handler's return value is the reply that Send returns. The TaskCompletionSource
        // carries the message from the listener's thread to the test.
        first!.Listen(m => { received.TrySetResult(m); return "ok"; });

        Assert.Null(SingleInstance.TryBecomeFirst());
        Assert.True(SingleInstance.IsRunning());
        var files = AppInstance.FromCommandLine(AppCommandLine.Parse(["/tmp/a.pdf", "/tmp/letter to jo.pdf"]));
        Assert.Equal("ok", SingleInstance.Send(files, 5000));
        // Send has already returned the reply, so the handler ran and .Result doesn't wait.
        Assert.Equal(["/tmp/a.pdf", "/tmp/letter to jo.pdf"], received.Task.Result.Files);

        first.Dispose();
        // After Dispose no owner remains, so the next claim succeeds and is released by using.
        Assert.False(SingleInstance.IsRunning());
        using var again = SingleInstance.TryBecomeFirst();
        Assert.NotNull(again);
    }

    [Fact]
    public void Files_and_links_cross_as_text_and_come_back_as_the_command_the_running_copy_acts_on()
    {
        // Parses, encodes and decodes the arguments, so each assertion sees what the running copy
        // would receive.
        AppInstance.Message RoundTrip(params string[] args) =>
            AppInstance.Decode(AppInstance.Encode(AppInstance.FromCommandLine(AppCommandLine.Parse(args))));

        var files = RoundTrip(@"C:\Users\jo\Desktop\scan 1.pdf", "/home/jo/b.pdf");
        Assert.Equal("open", files.Command);
        Assert.Equal([@"C:\Users\jo\Desktop\scan 1.pdf", "/home/jo/b.pdf"], files.Files);

        // The link's path picks the command, and the whole link travels unchanged as the single
        // file entry.
        const string link = "zensavik:records-out/AAAAAAAAAAAAAAAAAAAAAA#a.b";
        var recordsOut = RoundTrip(link);
        Assert.Equal("records-out", recordsOut.Command);
        Assert.Equal([link], recordsOut.Files);

        Assert.Equal("received", RoundTrip("zensavik:received").Command);
        Assert.Equal("tray", RoundTrip("--tray").Command);
        // --tray carries a command only, with no files.
        Assert.Empty(RoundTrip("--tray").Files);
    }
}
