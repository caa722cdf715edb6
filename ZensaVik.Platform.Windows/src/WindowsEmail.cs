/*
 * Opens a prefilled new email either through classic Outlook automation or through a mailto link,
 * depending on what EmailApp.Detect reports. The Outlook path runs on its own background STA
 * thread and reports back through a TaskCompletionSource. On that thread it starts Outlook if
 * needed, waits for its window, and builds the item through late-bound COM calls, each wrapped in
 * the retry policy. The mailto path falls back from the full body to a body without the FAQ, then
 * to copying the body and opening a link without it.
 */
using System.Diagnostics;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ZensaVik.Contracts;
using ZensaVik.Core;

namespace ZensaVik.Platform.Windows;

/// <summary>
/// Opens a new email. When classic Outlook is the user's mail app, the item is built through COM on an STA thread of its own;
/// everything else goes through a mailto link the shell hands to the user's default client.
/// </summary>
public static class WindowsEmail
{
    /// <summary>
    /// Passed to AllowSetForegroundWindow so that any process, including Outlook, may take the
    /// foreground afterwards.
    /// </summary>
    private const int AsfwAny = -1;
    private const int SwRestore = 9;

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hwnd, int cmd);

    /// <summary>Answers which way the email went, and the reason when it didn't go Outlook's way.</summary>
    public static async Task<EmailOpenResult> OpenNewEmailAsync(string to, string subject, string body, string? attachment = null,
                                                                Action<string>? copyText = null, BrandedEmail? branded = null) =>
        EmailApp.Detect() == "classic"
            ? await OpenInOutlookAsync(to, subject, body, attachment, branded)
            : OpenInEmailApp(to, subject, body, copyText);

    /// <summary>Runs the whole Outlook exchange on a background STA thread of its own, since it blocks, and answers through the
    /// returned task.</summary>
    public static Task<EmailOpenResult> OpenInOutlookAsync(string to, string subject, string body, string? attachment = null, BrandedEmail? branded = null)
    {
        var done = new TaskCompletionSource<EmailOpenResult>();
        // The lambda catches every exception, so SetResult is always reached and the returned task
        // always completes.
        var thread = new Thread(() =>
        {
            EmailOpenResult answer;
            try
            {
                answer = OpenInOutlook(to, subject, body, attachment, branded);
            }
            catch (Exception ex)
            {
                var code = HResult(ex);
                // With no COM HRESULT found, the reason is the generic "failed" and the code stays
                // null.
                answer = ClassicOutlook.Problem(code is { } c ? ClassicOutlook.ReasonFor(c) : "failed", code);
                Diag.Warn(answer.LogReason!, ex);
            }
            // Catches the Problem answers that OpenInOutlook returns without throwing, such as
            // not_installed or not_started.
            if (answer.LogReason is not null && answer.Way == EmailWay.NotSent)
                Diag.Warn(answer.LogReason);
            done.SetResult(answer);
        })
        { IsBackground = true, Name = "Classic Outlook" };
        // The apartment state must be set before Start, because Outlook's COM objects are driven
        // from this thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        return done.Task;
    }

    private static EmailOpenResult OpenInOutlook(string to, string subject, string body, string? attachment, BrandedEmail? branded)
    {
        // Wraps an Action as a Func<int> so that void COM calls can use the generic Retry.
        void Do(Action a) => Retry(() => { a(); return 0; });

        var type = Type.GetTypeFromProgID("Outlook.Application");
        if (type is null)
            return ClassicOutlook.Problem("not_installed");

        AllowSetForegroundWindow(AsfwAny);

        // Only a missing process triggers a start; an already running Outlook skips the window
        // wait.
        if (!OutlookRunning())
        {
            Diag.Info("Classic Outlook isn't running: starting it");
            try
            {
                // The returned Process is disposed at once; only the launch is needed, and
                // readiness is judged later by window polling.
                using var p = Process.Start(new ProcessStartInfo("outlook.exe") { UseShellExecute = true });
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                Diag.Warn("Couldn't start outlook.exe; asking COM for it instead", ex);
            }
            // Polls OutlookWindowReady with Thread.Sleep until ClassicOutlook.StartWait runs out;
            // if no main window appears, the result is not_started.
            if (!ClassicOutlook.WaitFor(OutlookWindowReady, Thread.Sleep, ClassicOutlook.StartWait))
                return ClassicOutlook.Problem("not_started");
        }

        // Late binding through dynamic (Microsoft.CSharp) stands in for an Outlook interop
        // assembly.
        dynamic outlook = Retry(() => Activator.CreateInstance(type)!);
        dynamic mail = Retry(() => outlook.CreateItem(0));                          // 0: olMailItem

        // Both properties form one retried unit, so a retry sets both again.
        Do(() => { mail.To = to; mail.Subject = subject; });
        if (attachment is not null)
            Do(() => mail.Attachments.Add(attachment));

        if (branded != null)
            AddPictures((object)mail, branded, Do);

        // Display happens before the body is changed, so the HTML read next is what Outlook has
        // already put in the shown item, and that content is kept after the message.
        Do(() => mail.Display(false));

        Do(() =>
        {
            string h = mail.HTMLBody ?? "";
            // Insert the message right after <body, whatever its attributes; if there's no body tag at all, set the plain body instead.
            string block = branded != null ? EmailBrand.BodyHtml(branded) : PlainHtml(body);
            // For example, "<html><body lang=en><p>x</p></body>" gives i at "<body" and close at
            // the '>' after "lang=en", so the block lands just before "<p>x".
            int i = h.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
            int close = i >= 0 ? h.IndexOf('>', i) : -1;
            if (close > 0) mail.HTMLBody = h[..(close + 1)] + block + h[(close + 1)..];
            else mail.Body = body;
        });
        BringToFront(mail);

        Diag.Info("Classic Outlook opened the email");
        return new EmailOpenResult(EmailWay.ClassicOutlook, attachment is not null);
    }

    /// <summary>Adds the brand's pictures to the email as hidden attachments, each written to a temporary file first and tagged
    /// with its content id so the HTML body can refer to it.</summary>
    private static void AddPictures(dynamic mailItem, BrandedEmail branded, Action<Action> Do)
    {
        dynamic mail = mailItem;
        // A fresh GUID-named folder per call keeps picture files from separate calls apart, even
        // when two brands use the same file name.
        var dir = Path.Combine(Path.GetTempPath(), "ZensaVik email " + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            foreach (var image in branded.Images())
            {
                var file = Path.Combine(dir, image.FileName);
                File.WriteAllBytes(file, image.Data);
                Do(() =>
                {
                    dynamic att = mail.Attachments.Add(file, 1, 0, image.FileName);    // olByValue
                    att.PropertyAccessor.SetProperty(
                        "http://schemas.microsoft.com/mapi/proptag/0x3712001F", image.ContentId);
                    att.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x7FFE000B", true);  // PR_ATTACH_HIDDEN
                });
            }
        }
        finally
        {
            // The folder is deleted after every attachment has been added; a folder that cannot be
            // deleted is left without failing the email.
            try { Directory.Delete(dir, true); }
            catch (IOException) { }                             // still in use: left behind
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>The plain message as HTML: each line encoded, the lines joined by breaks, in a Calibri 11pt block.</summary>
    private static string PlainHtml(string body) =>
        "<div style=\"font-family:Calibri,'Segoe UI',Arial,sans-serif;font-size:11pt\">" +
        string.Join("<br>", body.Replace("\r\n", "\n").Split('\n').Select(WebUtility.HtmlEncode)) + "</div>";

    /// <summary>Raises the new email's inspector window: maximised, activated, then forced to the foreground.</summary>
    private static void BringToFront(dynamic mail)
    {
        try
        {
            dynamic window = mail.GetInspector;
            // Each step has its own try, so a failure to maximise does not prevent activation or
            // the direct raise.
            try { window.WindowState = 2; } catch { }         // olMaximized
            try { window.Activate(); } catch { }

            // Activate alone is held back by the foreground lock, so the window handle is raised directly too.
            if (window is IOleWindow ole && ole.GetWindow(out var hwnd) == 0 && hwnd != 0)
            {
                // The window is restored before it is raised, so a minimised inspector is shown
                // too.
                ShowWindow(hwnd, SwRestore);
                SetForegroundWindow(hwnd);
            }
        }
        catch (Exception ex)
        {
            Diag.Warn("Couldn't bring the Outlook email to the front", ex);
        }
    }

    private static bool OutlookRunning() =>
        Process.GetProcessesByName("OUTLOOK").Any(p => { using (p) return true; });   // stops at the first one found

    private static bool OutlookWindowReady()
    {
        foreach (var p in Process.GetProcessesByName("OUTLOOK"))
            using (p)
            {
                try
                {
                    // Refresh drops cached process data so MainWindowHandle reflects a window that
                    // appeared since the Process object was created.
                    p.Refresh();
                    if (p.MainWindowHandle != IntPtr.Zero) return true;
                }
                catch (InvalidOperationException) { }           // exited meanwhile
            }
        return false;
    }

    /// <summary>The HRESULT of a COM exception, thrown directly or wrapped one level deep.</summary>
    private static int? HResult(Exception ex) =>
        (ex as COMException ?? ex.InnerException as COMException)?.HResult;

    /// <summary>Opens the default mail client by a mailto link with the body, or with a shorter body without the FAQ. When neither
    /// fits and the caller can copy text, the body is copied for the user to paste and a link without it is opened.</summary>
    public static EmailOpenResult OpenInEmailApp(string to, string subject, string body, Action<string>? copyText = null)
    {
        // Mailto.Build returns null when a link would not fit; the second attempt uses the body
        // without the FAQ.
        var full = Mailto.Build(to, subject, body) ?? Mailto.Build(to, subject, LinkEmailText.WithoutFaq(body));
        if (full is not null || copyText is null)
        {
            Shell.OpenUrl(full ?? "mailto:" + Uri.EscapeDataString(to).Replace("%40", "@") + "?subject=" + Uri.EscapeDataString(subject) + "&body=" + Uri.EscapeDataString(body));
            return new EmailOpenResult(EmailWay.MailtoWithBody, false);
        }

        // A failed copy is ignored, and the paste link still opens.
        try { copyText(body); }
        catch { }

        Shell.OpenUrl(Mailto.Paste(to, subject));
        return new EmailOpenResult(EmailWay.MailtoCopyOnly, false);
    }

    /// <summary>Runs a COM call under classic Outlook's retry policy, judged by the call's HRESULT.</summary>
    internal static T Retry<T>(Func<T> f) => ClassicOutlook.Retry(f, HResult, Thread.Sleep, ClassicOutlook.BusyWait);

    [ComImport, Guid("00000114-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IOleWindow
    {
        /// <summary>
        /// PreserveSig makes GetWindow return its HRESULT instead of throwing, and the caller
        /// accepts only 0 with a nonzero handle. ContextSensitiveHelp is declared after it so that
        /// the methods keep the interface's COM vtable order.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetWindow(out nint hwnd);
        [MethodImpl(MethodImplOptions.PreserveSig)] int ContextSensitiveHelp(bool enterMode);
    }
}
