/*
 * Checks received content and marks saved files as coming from the internet, using two Windows
 * facilities. Scan passes a byte buffer to the Antimalware Scan Interface. SaveFromInternet hands
 * an already written file to Attachment Services on a separate STA thread and waits up to two
 * minutes. When that service is unavailable or silent, it writes the internet mark itself. Both
 * return null when nothing objects, and otherwise a short reason to show the user.
 */
using System.Runtime.InteropServices;
using ZensaVik.Core;

namespace ZensaVik.Platform.Windows;

/// <summary>Where received files go, what they are checked against and how a saved file is marked.</summary>
internal sealed class WindowsReceivedFiles : IReceivedFiles
{
    [DllImport("amsi.dll", CharSet = CharSet.Unicode)]
    static extern int AmsiInitialize(string appName, out nint context);

    [DllImport("amsi.dll")]
    static extern void AmsiUninitialize(nint context);

    [DllImport("amsi.dll")]
    static extern int AmsiOpenSession(nint context, out nint session);

    [DllImport("amsi.dll")]
    static extern void AmsiCloseSession(nint context, nint session);

    [DllImport("amsi.dll", CharSet = CharSet.Unicode)]
    static extern int AmsiScanBuffer(nint context, byte[] buffer, uint length, string contentName, nint session, out int result);

    public string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ZensaVik", "Received");

    public string? Scan(byte[] content, string name)
    {
        // Asks Windows' own scanning machinery (whatever is installed: Defender, or another product) about received
        // content. When it can't be asked, the check is skipped here, as it is where there is no
        // AMSI (off Windows).
        if (!OperatingSystem.IsWindows() || AmsiInitialize("ZensaVik", out var context) != 0) return null;
        // The nested finally blocks close the session, then release the context, and they also run
        // on the early returns.
        try
        {
            if (AmsiOpenSession(context, out var session) != 0) return null;
            try
            {
                // A nonzero return from the scan call counts as no answer, not as a detection.
                if (AmsiScanBuffer(context, content, (uint)content.Length, name, session, out var result) != 0)
                    return null;
                // Worked cases: a result of 32768 or more gives "it reported malware", and 16384
                // up to 20479, for example 20000, gives "it's blocked on this PC". Anything else,
                // such as 0 or 1, passes as null.
                return result >= 32768 ? "it reported malware"
                    : result >= 16384 && result <= 20479 ? "it's blocked on this PC"
                    : null;
            }
            finally { AmsiCloseSession(context, session); }
        }
        finally { AmsiUninitialize(context); }
    }

    public string? SaveFromInternet(string path, string source)
    {
        // Attachment Services marks the file as from the internet and has it checked by the installed security
        // components. It runs on its own STA thread; without an answer within 2 minutes it counts as not available.
        // Off Windows there is neither the service nor the internet zone to mark, so nothing objects.
        if (!OperatingSystem.IsWindows()) return null;
        var outcome = new AttachmentOutcome(AttachmentResult.Unavailable, 0, null);
        // The lambda overwrites the captured outcome when it finishes; until then the preset
        // Unavailable value stands.
        var thread = new Thread(() => outcome = Attachment(path, source))
        {
            IsBackground = true,
            Name = "ZensaVik attachment check"
        };
        // The apartment state has to be set before Start; it can't be changed once the thread
        // runs.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Join returns false after two minutes. As a background thread, a stuck check doesn't keep
        // the process alive.
        var answered = thread.Join(TimeSpan.FromMinutes(2));
        // After a timeout, anything the thread writes later is ignored. The result is Unavailable
        // with a TimeoutException, which leads to the fallback marking below.
        var built = answered ? outcome : new AttachmentOutcome(AttachmentResult.Unavailable, 0, new TimeoutException("No answer in 2 minutes"));

        switch (built.Result)
        {
            case AttachmentResult.Saved:
                // The scanner may have removed the file even though saving succeeded.
                return File.Exists(path) ? null : "it removed the file";
            case AttachmentResult.Blocked:
                Diag.Warn($"Attachment Services stopped a received file (0x{built.HResult:X8})");
                return $"it reported a problem, 0x{built.HResult:X8}";
            default:
                if (built.Error is { } error) Diag.Warn("Attachment Services couldn't be used for a received file; marked it from the internet instead", error);
                else Diag.Warn("Attachment Services couldn't be used for a received file; marked it from the internet instead");
                // Any failure writing the mark here propagates to the caller.
                MarkFromInternet(path);
                return null;
        }
    }

    /// <summary>
    /// Writes the Zone.Identifier alternate data stream alongside the file's content; ZoneId=3 is
    /// the Internet zone.
    /// </summary>
    static void MarkFromInternet(string path) =>
        File.WriteAllText(path + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\n");

    /// <summary>
    /// Each setter's failing HRESULT is turned into an exception by Check. So a refused setting
    /// ends as Unavailable, not Blocked, and only Save's own result can produce Blocked.
    /// </summary>
    static AttachmentOutcome Attachment(string path, string source)
    {
        IAttachmentExecute? executer = null;
        try
        {
            executer = (IAttachmentExecute)Activator.CreateInstance(
                Type.GetTypeFromCLSID(new Guid("4125DD96-E03A-4103-8F70-E0597D803B9C"), throwOnError: true)!)!;
            var client = ClientGuid;
            Check(executer.SetClientGuid(ref client));
            Check(executer.SetClientTitle("ZensaVik"));
            Check(executer.SetLocalPath(path));
            Check(executer.SetFileName(Path.GetFileName(path)));
            Check(executer.SetSource(source));
            // Save returns an HRESULT, for example 0 for Saved or any negative code for Blocked.
            // Blocked carries that code so it can be reported.
            var saved = executer.Save();
            // Success codes count as saved, failure codes as blocked.
            return saved >= 0 ? new(AttachmentResult.Saved, saved, null) : new(AttachmentResult.Blocked, saved, null);
        }
        // Any of these means Attachment Services can't be used here; the caller marks the file itself.
        catch (Exception error) when (error is COMException or InvalidCastException or TypeLoadException
            or NotSupportedException or ArgumentException or UnauthorizedAccessException or IOException)
        {
            return new(AttachmentResult.Unavailable, error.HResult, error);
        }
        finally { if (executer != null) Marshal.ReleaseComObject(executer); }
    }

    enum AttachmentResult
    {
        Saved,
        Blocked,
        Unavailable
    }

    /// <summary>
    /// HResult holds Save's result or the caught exception's code. Error is only ever set on
    /// Unavailable outcomes.
    /// </summary>
    readonly record struct AttachmentOutcome(AttachmentResult Result, int HResult, Exception? Error);

    /// <summary>
    /// Negative HRESULTs are failures; zero and positive success codes pass.
    /// </summary>
    static void Check(int hr)
    {
        if (hr < 0) Marshal.ThrowExceptionForHR(hr);
    }

    /// <summary>
    /// The same fixed identifier goes to SetClientGuid on every call.
    /// </summary>
    static readonly Guid ClientGuid = new("5d3e0c8a-6f2b-4b7e-9a51-2f0c7e1d4b63");

    /// <summary>Windows' file saving procedure for downloads and attachments: like a browser, it marks the file when it
    /// is received and checks it when it is saved.</summary>
    [ComImport, Guid("73DB1241-1E85-4581-8E4F-A81E1D0F8C57"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAttachmentExecute
    {
        // The method order must match the operating system's layout exactly.
        [PreserveSig] int SetClientTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);
        [PreserveSig] int SetClientGuid(ref Guid guid);
        [PreserveSig] int SetLocalPath([MarshalAs(UnmanagedType.LPWStr)] string pszLocalPath);
        [PreserveSig] int SetFileName([MarshalAs(UnmanagedType.LPWStr)] string pszFileName);
        [PreserveSig] int SetSource([MarshalAs(UnmanagedType.LPWStr)] string pszSource);
        [PreserveSig] int SetReferrer([MarshalAs(UnmanagedType.LPWStr)] string pszReferrer);
        [PreserveSig] int CheckPolicy();
        [PreserveSig] int Prompt(nint hwnd, int prompt, out int action);
        [PreserveSig] int Save();
        [PreserveSig] int Execute(nint hwnd, [MarshalAs(UnmanagedType.LPWStr)] string pszVerb, out nint phProcess);
        [PreserveSig] int SaveWithUI(nint hwnd);
        [PreserveSig] int ClearClientState();
    }
}
