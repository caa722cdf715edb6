/*
 * Builds a consent-page preview address that carries unsaved practice details, in one static
 * method.
 */
namespace ZensaVik.Core;

/// <summary>A preview of the consent page with the sender's practice details as filled in, without saving them first.</summary>
public static class RecordsConsentPreview
{
    /// <summary>The consent page's preview address, with the filled-in details in the fragment.</summary>
    public static string Url(string getBase, string? practice, string? doctor, string? providerNumber, string? location)
    {
        var parts = new List<string>();
        void add(string key, string? value)
        { if (!string.IsNullOrWhiteSpace(value)) { parts.Add(key + "=" + Uri.EscapeDataString(value.Trim())); } }
        var name = (practice ?? "").Trim();
        // Location joins the name only when a practice name exists: "Hill Clinic" and "Bendigo"
        // become practice=Hill%20Clinic%2C%20Bendigo. Blank values are left out.
        if (name.Length > 0 && !string.IsNullOrWhiteSpace(location)) { name += ", " + location.Trim(); }
        add("practice", name);
        add("doctor", doctor);
        add("provider", providerNumber);
        // Every trailing slash is trimmed, and with no details the address ends at /c/preview with
        // no fragment.
        return getBase.TrimEnd('/') + "/c/preview"
            + (parts.Count > 0 ? "#" + string.Join("&", parts) : "");
    }
}
