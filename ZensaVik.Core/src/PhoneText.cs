/*
 * Reformats an Australian phone number into spaced groups for reading. Anything it does not
 * recognise comes back trimmed, and null or blank input comes back as given.
 */
namespace ZensaVik.Core;

/// <summary>
/// Phone numbers as they are meant to be read: with the spaces where each part of a
/// number goes. A number is stored and sent as digits with nothing between them, which
/// is what a system reads it as and is no way for a person to read one; written out in
/// groups it can be read back, said aloud and checked against a card, which is what a
/// phone number is often for.
/// </summary>
public static class PhoneText
{
    /// <summary>
    /// How a phone number is meant to be read, with the spaces where each part of the
    /// number goes. What is already written its own way is left as it is.
    /// </summary>
    public static string Display(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return phone!;
        var p = phone.Trim();
        var plus = p.StartsWith('+');
        // Any character other than digits, spaces, brackets, dashes and dots, or a plus when the
        // number starts with one, leaves the number as written.
        if (p.Any(c => !char.IsDigit(c) && c is not (' ' or '(' or ')' or '-' or '.') && !(c == '+' && plus)))
            return p;
        var d = new string(p.Where(char.IsDigit).ToArray());
        // "+61412345678" becomes "+61 412 345 678", and "+61298765432" becomes "+61 2 9876 5432".
        if (plus && d.StartsWith("61") && d.Length == 11)
            return d[2] == '4' ? $"+61 {d.Substring(2, 3)} {d.Substring(5, 3)} {d.Substring(8)}"
                               : $"+61 {d[2]} {d.Substring(3, 4)} {d.Substring(7)}";
        if (plus) return p; // some other place's numbering; left as given
        // "0412345678" becomes "0412 345 678"; 1300 and 1800 numbers are grouped the same way.
        if (d.Length == 10 && d.StartsWith("04")) return $"{d.Substring(0, 4)} {d.Substring(4, 3)} {d.Substring(7)}";
        if (d.Length == 10 && (d.StartsWith("1300") || d.StartsWith("1800")))
            return $"{d.Substring(0, 4)} {d.Substring(4, 3)} {d.Substring(7)}";
        // "0298765432" becomes "(02) 9876 5432".
        if (d.Length == 10 && d[0] == '0' && d[1] is '2' or '3' or '7' or '8')
            return $"({d.Substring(0, 2)}) {d.Substring(2, 4)} {d.Substring(6)}";
        // Six digits starting with 13, such as "131234", become "13 12 34".
        if (d.Length == 6 && d.StartsWith("13")) return $"{d.Substring(0, 2)} {d.Substring(2, 2)} {d.Substring(4)}";
        return p;
    }
}
