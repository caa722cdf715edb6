/*
 * Turns session signals and optional policy numbers into two yes-or-no answers. Both methods use
 * the same rule: 1 and 0 override, and null or any other number, such as 2, falls back to the
 * signals. With no policy, a live remote session on Windows Server counts as shared even when
 * MultiSession is false. A remote session on a single-session desktop counts only if
 * FsLogixSession is true. UseWindowsSignIn takes the shared-host answer as a separate argument
 * rather than working it out again from the signals.
 */
namespace ZensaVik.Core;

/// <summary>
/// The session signals that decide whether a machine is a shared host.
/// </summary>
/// <param name="RemoteSession">A remote desktop session is live.</param>
/// <param name="MultiSession">The operating system can serve more than one interactive session.</param>
/// <param name="WindowsServer">The product type is a Windows Server.</param>
/// <param name="FsLogixSession">The person's profile lives in a VHD(X) container.</param>
/// <param name="Joined">The device's join state.</param>
public sealed record SharedHostSignals(bool RemoteSession, bool MultiSession, bool WindowsServer,
                                       bool FsLogixSession, JoinType Joined);

/// <summary>
/// Two answers for a shared-host machine: whether this device runs the shared-host posture, and whether its people
/// sign in with Windows.
/// </summary>
public static class SharedHostPolicy
{
    public const string PolicyValue = "SharedHost";
    public const string WindowsSignInValue = "WindowsSignIn";

    /// <summary>
    /// The safety posture. An explicit policy wins in both directions: 1 forces it on and 0 forces it off. With no
    /// policy, the session signals decide.
    /// </summary>
    public static bool Decide(int? policy, SharedHostSignals s) => policy switch
    {
        1 => true,
        0 => false,
        _ => s.FsLogixSession || (s.RemoteSession && (s.MultiSession || s.WindowsServer)),
    };

    /// <summary>
    /// How the device's people sign in. An explicit policy wins in both directions: 1 forces Windows sign-in on and
    /// 0 forces it off. Any other value, or none, turns it on only for a shared host on a joined device.
    /// </summary>
    public static bool UseWindowsSignIn(int? policy, bool sharedHost, SharedHostSignals s) => policy switch
    {
        1 => true,
        0 => false,
        _ => sharedHost && s.Joined is JoinType.Domain or JoinType.Entra,
    };
}
