/*
 * Normalise turns any accepted spelling into the +61 form, which Display and LastThree then slice
 * by position, so both expect its exact 12-character shape.
 */
using System.Text.RegularExpressions;

namespace ZensaVik.Core;

// An Australian mobile number in its three spellings: as the client dictates
// it (0412 345 678), as it's stored now (+61412345678), and as the old systems
// stored it (61412345678).
public static class Mobile
{
    // "0412 345 678" / "0412 345678" / "+61412345678" / "61412345678" ->
    // "+61412345678", or null when it isn't a mobile number.
    public static string? Normalise(string? input)
    {
        // Spaces, hyphens, parentheses and dots are stripped, so "(0412) 345-678" becomes
        // "0412345678".
        var digits = Regex.Replace(input ?? "", @"[\s\-\(\)\.]", "");
        // Traced: "0412345678" drops its leading 0 to give "+61412345678"; a landline such as
        // "0298765432" matches neither pattern and returns null.
        if (Regex.IsMatch(digits, @"^04\d{8}$")) return "+61" + digits[1..];
        if (Regex.IsMatch(digits, @"^\+?614\d{8}$")) return "+" + digits.TrimStart('+');
        return null;
    }

    // "+61412345678" -> "0412 345 678"
    public static string Display(string e164) => "0" + e164.Substring(3, 3) + " " + e164.Substring(6, 3) + " " + e164.Substring(9, 3);

    // the last three digits a client reads back to be sure which number was sent
    public static string LastThree(string e164) => e164[^3..];
}
