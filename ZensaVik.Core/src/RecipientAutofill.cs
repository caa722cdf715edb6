/*
 * Works out, after the user picks a remembered recipient, what each field shows and which values
 * now count as filled in automatically, so that the next pick can tell typed text from earlier
 * fill. Apply runs Shown and Filled over the same inputs for each field. The field picked from is
 * the source and is never changed, and the mobile is never a source.
 */
namespace ZensaVik.Core;

/// <summary>Filling in the recipient fields from a remembered recipient the
/// user picked. A field the user typed in is left alone; one that is empty, or
/// still holds what was filled in before, takes the picked recipient's value.</summary>
public static class RecipientAutofill {
    /// <summary>The fields to show, and which of their values were filled in
    /// automatically.</summary>
    public static (Fields Shown, Fields Filled) Apply(Fields now, Fields filled, SavedRecipient pick, RecipientField from) {
        var shown = new Fields(Shown(now.Name, filled.Name, pick.Name, from == RecipientField.Name),
                               Shown(now.Company, filled.Company, pick.Company, from == RecipientField.Company),
                               Shown(now.Email, filled.Email, pick.Email, from == RecipientField.Email),
                               Shown(now.Mobile, filled.Mobile, pick.Mobile, false));
        var auto = new Fields(Filled(now.Name, filled.Name, pick.Name, from == RecipientField.Name),
                              Filled(now.Company, filled.Company, pick.Company, from == RecipientField.Company),
                              Filled(now.Email, filled.Email, pick.Email, from == RecipientField.Email),
                              Filled(now.Mobile, filled.Mobile, pick.Mobile, false));
        return (shown, auto);
    }

    /// <summary>What a field shows after the pick: the field picked from, and
    /// one the user typed in, keep their text.</summary>
    internal static string Shown(string current, string auto, string? value, bool source) {
        if (source) return current;
        // Example: Company holds the typed Acme and its filled value is empty, so Acme stays shown
        // and Filled keeps empty, marking it as typed; an Email still holding the earlier filled
        // value is replaced by the pick's.
        if (current.Trim().Length != 0 && current != auto) return current;
        return value ?? "";
    }

    /// <summary>What a field counts as filled in automatically after the pick.</summary>
    internal static string Filled(string current, string auto, string? value, bool source) {
        // Mirrors Shown: a field that is kept keeps its filled value, and a field that is replaced
        // records the pick's value, with null read as empty.
        if (source) return auto;
        if (current.Trim().Length != 0 && current != auto) return auto;
        return value ?? "";
    }

    public sealed record Fields(string Name, string Company, string Email, string Mobile);
}
