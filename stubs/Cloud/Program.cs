/*
 * Starts the stand-in for the vendor's cloud server from the command line:
 *   ZensaVik.CloudStub.exe [--port N] [--data FOLDER] [--update PACKAGE.exe --version X.Y.Z]
 * A port of 0, or none, takes a free one. The outbox of sent mail and SMS goes under FOLDER. With
 * --update, the package is served as the newest version for the updates job. It prints where it
 * listens and runs until stopped (Ctrl+C).
 */
namespace ZensaVik.CloudStub;

internal static class Program
{
    private static int Main(string[] args)
    {
        string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

        using var server = new CloudServer();
        var url = server.Start(int.TryParse(Arg("--port"), out var port) ? port : 0, Arg("--data"));
        Console.WriteLine($"ZensaVik cloud stand-in listening at {url} (practice file: SmsGateway={url})");
        Console.WriteLine($"Outbox: {server.Outbox}");
        if (Arg("--update") is { } package)
        {
            server.PublishUpdate(Arg("--version") ?? "0.0.0", File.ReadAllBytes(package));
            Console.WriteLine($"Update manifest: {url}/windows/latest.json (policy value UpdateManifestUrlForTesting)");
        }

        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
        return 0;
    }
}
