/*
 * Names the headers carrying the desktop app's version, the operating system version and licence
 * keys.
 */
namespace ZensaVik.Contracts;

/// Headers the desktop app sends with each call.
public static class AppHeaders
{
    public const string AppVersion = "ZensaVik-App-Version";
    public const string OsVersion = "ZensaVik-OS-Version";
    public const string LicenceKeys = "ZensaVik-Licence-Keys";
}
