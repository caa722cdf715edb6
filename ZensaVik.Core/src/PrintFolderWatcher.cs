/*
 * Drives a PrintFolderWatch from a one-second timer and reports each document taken, and each new
 * problem, through events. A lock lets only one pass run at a time and stops new passes once
 * Dispose has run. Events are raised outside the lock, posted to the synchronisation context that
 * Start captured when there is one.
 */
namespace ZensaVik.Core;

using System;
using System.IO;
using System.Threading;

/// <summary>
/// Watches the print folder on a timer and files what comes off the printer.
/// </summary>
/// <remarks>
/// A timer rather than a file watcher: a file watcher says when a file arrives, not when it is
/// finished. <see cref="PrintFolderWatch"/> holds the decision; this is only the clock.
/// </remarks>
public sealed class PrintFolderWatcher : IDisposable
{
    private readonly PrintFolderWatch watch;
    private readonly object gate = new();
    private Timer? timer;
    private SynchronizationContext? ui;
    /// <summary>
    /// Holds the problem text from the last pass. A pass with no problem resets it to null, so the
    /// same problem coming back later is reported again.
    /// </summary>
    private string? lastProblem;
    private bool disposed;

    /// <summary>A document has been filed.</summary>
    public event Action<string>? Printed;

    /// <summary>The print folder could not be read or a document could not be taken.</summary>
    public event Action<string>? Problem;

    public PrintFolderWatcher(string folder, string printedFolder, IPrintFiles? files = null)
    {
        files ??= new DiskPrintFiles();
        watch = new PrintFolderWatch(folder, printedFolder, files, () => DateTime.UtcNow);
        // A failure here is ignored; the first Check reports the folder as unreadable through
        // Problem.
        try { files.CreateDirectory(folder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public string Folder => watch.Folder;

    /// <summary>Begin looking.</summary>
    public void Start()
    {
        // Start must be called on the thread whose context should receive the events; a context
        // captured here is used for every later event.
        ui = SynchronizationContext.Current;
        // The due time is zero, so the first pass runs at once and then every second.
        timer = new Timer(_ => Tick(), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
    }

    private void Tick()
    {
        // Timer callbacks run on pool threads and can overlap when a pass takes longer than a
        // second. An overlapping tick is skipped, not queued.
        if (!Monitor.TryEnter(gate)) return;   // a pass is already running
        IReadOnlyList<string> taken;
        string? problem;
        try
        {
            if (disposed) return;
            taken = watch.Check(out problem);
            if (problem == lastProblem) problem = null;   // said once, not on every pass
            else lastProblem = problem;
        }
        finally { Monitor.Exit(gate); }
        // Raised after the lock is released, so a slow handler cannot hold up the next pass.
        foreach (var path in taken) Raise(Printed, path);
        if (problem != null) Raise(Problem, problem);
    }

    private void Raise(Action<string>? handler, string value)
    {
        if (handler is null) return;
        if (ui is not null) ui.Post(_ => handler(value), null);
        else handler(value);     // no window context, so a test or a console client
    }

    public void Dispose()
    {
        // Taking the lock waits for a pass already inside Check to finish; any tick after this
        // sees disposed and returns.
        lock (gate) disposed = true;
        timer?.Dispose();
    }
}
