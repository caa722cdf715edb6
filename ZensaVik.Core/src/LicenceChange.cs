/*
 * Builds a comparison string from the licence fields a change notice depends on, plus a retired
 * marker.
 */
namespace ZensaVik.Core;

// What decides whether a notice of a changed licence goes up again: this key is
// compared with the last one sent, and a notice goes only when it has changed.
//
// It names what the cloud has to be able to act on: who this licence is for, the
// edition, whether SMS, secure links and requests are on, and whether the licence
// has been retired. The organisation's name is not here by choice: renaming it
// is not a licence change and must not send one.
public static class LicenceChange
{
    /// <summary>
    /// With no licence, the key is "retired" or null. Otherwise, an unretired Pro licence with
    /// requests and secure links on but SMS off gives "&lt;org guid&gt;|Pro|True|False|True|",
    /// since bools print as True and False.
    /// </summary>
    public static string Key(Licence? licence, bool retired) =>
        licence is null ? (retired ? "retired" : null)!
        : $"{licence.OrganisationId}|{licence.Edition}|{licence.Requests}|{licence.Sms}|{licence.SecureLinks}|{(retired ? "retired" : "")}";
}
