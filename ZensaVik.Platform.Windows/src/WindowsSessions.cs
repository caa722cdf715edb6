/*
 * Starts a program in another Windows session as the user signed in there. RunAs takes the
 * session's user token, makes a primary copy, builds that user's environment block and creates the
 * process on the interactive desktop. It can then wait for the process to exit. Every handle and
 * the environment block are released in finally blocks whatever happens. Failing token or process
 * calls are thrown as Win32Exception carrying the system error code.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace ZensaVik.Platform.Windows;

/// <summary>Starts one of this tool's programs inside another Windows session, as the user signed in there.</summary>
internal static class WindowsSessions
{
    [DllImport("wtsapi32.dll", SetLastError = true)]
    static extern bool WTSQueryUserToken(uint sessionId, out nint token);

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool DuplicateTokenEx(nint token, uint access, nint attributes, int level, int type, out nint newToken);

    [DllImport("userenv.dll", SetLastError = true)]
    static extern bool CreateEnvironmentBlock(out nint env, nint token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    static extern bool DestroyEnvironmentBlock(nint env);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CreateProcessAsUser(nint token, string? app, StringBuilder cmd, nint procAttr, nint threadAttr,
        bool inherit, uint flags, nint env, string? dir, ref STARTUPINFO si, out PROCESS_INFORMATION pi);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern uint WaitForSingleObject(nint handle, uint ms);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetExitCodeProcess(nint process, out uint code);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(nint handle);

    const uint MAXIMUM_ALLOWED = 0x02000000;
    const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400, CREATE_NO_WINDOW = 0x08000000;
    const int SecurityImpersonation = 2, TokenPrimary = 1;

    /// <summary>Runs <paramref name="exe"/> <paramref name="args"/> in that session, as the signed-in user.
    /// Returns the exit code when it is waited for (-1 when it doesn't finish in time), 0 otherwise.</summary>
    public static int RunAs(int sessionId, string exe, string args, bool wait, TimeSpan timeout)
    {
        // Fails and throws when the session has no signed-in user or the caller may not obtain its
        // token.
        if (!WTSQueryUserToken((uint)sessionId, out var user))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "no signed-in user in session " + sessionId);
        // Zero marks a handle not yet obtained, so the outer finally frees only what exists.
        nint token = 0;
        nint env = 0;
        try
        {
            // The copy is made as a primary token, the kind CreateProcessAsUser starts a process
            // with. The original user token is closed separately at the end.
            if (!DuplicateTokenEx(user, MAXIMUM_ALLOWED, 0, SecurityImpersonation, TokenPrimary, out token))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // A missing environment block is not an error: env stays zero, and the child then gets
            // the calling process's environment.
            if (!CreateEnvironmentBlock(out env, token, false)) env = 0;
            // winsta0\default puts the child on the interactive desktop of that session.
            var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
            // The user's environment, so what starts sees their own paths. CREATE_NO_WINDOW keeps any console
            // window of the child out of sight.
            var cmd = new StringBuilder("\"" + exe + "\" " + args);
            // The working directory is the program's own folder.
            if (!CreateProcessAsUser(token, null, cmd, 0, 0, false,
                CREATE_UNICODE_ENVIRONMENT | CREATE_NO_WINDOW, env, Path.GetDirectoryName(exe), ref si, out var pi))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                // Without waiting, the finally below still closes both process handles, and the
                // child keeps running.
                if (!wait) return 0;
                // Any wait result other than zero (the signalled case), including a timeout,
                // returns -1. For example, a 30-second timeout waits 30000 ms.
                if (WaitForSingleObject(pi.hProcess, (uint)timeout.TotalMilliseconds) != 0) return -1;
                return GetExitCodeProcess(pi.hProcess, out var code) ? (int)code : -1;
            }
            finally { CloseHandle(pi.hThread); CloseHandle(pi.hProcess); }
        }
        finally
        {
            if (env != 0) DestroyEnvironmentBlock(env);
            if (token != 0) CloseHandle(token);
            CloseHandle(user);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct PROCESS_INFORMATION { public nint hProcess, hThread; public int dwProcessId, dwThreadId; }

    /// <summary>
    /// Field order and types must match the Windows STARTUPINFOW layout, and cb must hold its
    /// marshalled size, which RunAs sets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct STARTUPINFO
    {
        public int cb; public string? lpReserved; public string? lpDesktop; public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }
}
