/*
 * Stand-in for .NET 7's X500RelativeDistinguishedName and
 * X500DistinguishedName.EnumerateRelativeDistinguishedNames, which net48 lacks: the DER name is
 * read with BouncyCastle's ASN.1 parser, one relative name per SET, each attribute an OID and a
 * string value.
 */
using Org.BouncyCastle.Asn1;

namespace System.Security.Cryptography.X509Certificates;

/// <summary>One relative distinguished name (one SET of attribute type and value pairs).</summary>
public sealed class X500RelativeDistinguishedName
{
    private readonly (string Oid, string? Value)[] elements;

    internal X500RelativeDistinguishedName((string Oid, string? Value)[] elements) => this.elements = elements;

    public bool HasMultipleElements => elements.Length > 1;

    public Oid GetSingleElementType() =>
        HasMultipleElements ? throw new InvalidOperationException("The name has more than one element.") : new Oid(elements[0].Oid);

    public string? GetSingleElementValue() =>
        HasMultipleElements ? throw new InvalidOperationException("The name has more than one element.") : elements[0].Value;
}

public static class X500NameEnumeration
{
    /// <summary>The relative names of <paramref name="name"/>, last first when <paramref name="reversed"/>, as .NET lists them.</summary>
    public static IEnumerable<X500RelativeDistinguishedName> EnumerateRelativeDistinguishedNames(
        this X500DistinguishedName name, bool reversed = true)
    {
        var list = new List<X500RelativeDistinguishedName>();
        try
        {
            foreach (Asn1Encodable rdn in Asn1Sequence.GetInstance(name.RawData))
            {
                var set = Asn1Set.GetInstance(rdn);
                var parts = new List<(string, string?)>();
                foreach (Asn1Encodable pair in set)
                {
                    var seq = Asn1Sequence.GetInstance(pair);
                    var oid = DerObjectIdentifier.GetInstance(seq[0]).Id;
                    parts.Add((oid, seq[1] is IAsn1String s ? s.GetString() : null));
                }
                if (parts.Count == 0) throw new CryptographicException("An empty relative name.");
                list.Add(new X500RelativeDistinguishedName(parts.ToArray()));
            }
        }
        catch (Exception e) when (e is ArgumentException or InvalidCastException or IOException)
        {
            throw new CryptographicException("The distinguished name can't be read.", e);
        }
        if (reversed) list.Reverse();
        return list;
    }
}
