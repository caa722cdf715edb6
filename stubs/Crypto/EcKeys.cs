/*
 * Stand-in for .NET's ECDsa and ECDiffieHellman on P-256, which Mono 6.8 cannot create
 * (ECDsa.Create() throws NotImplementedException there). Built over BouncyCastle, writing the same
 * bytes .NET writes: SPKI (named curve, uncompressed point), PKCS#8 holding an RFC 5915
 * ECPrivateKey with its public key, IEEE P1363 (r||s) signatures and the raw ECDH x coordinate.
 * The project files alias ECDsa and ECDiffieHellman to these classes so the given code calls
 * them unchanged.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace System.Security.Cryptography
{
    /// <summary>The signature encodings of .NET's ECDsa; only P1363 is written here.</summary>
    public enum DSASignatureFormat { IeeeP1363FixedFieldConcatenation, Rfc3279DerSequence }
}

namespace ZensaVik.Stubs
{
    /// <summary>One P-256 key pair, or a public key alone.</summary>
    public abstract class EcKey : IDisposable
    {
        private const string P256Oid = "1.2.840.10045.3.1.7";
        private static readonly X9ECParameters Curve = ECNamedCurveTable.GetByName("P-256");
        private static readonly ECNamedDomainParameters Domain = new(SecObjectIdentifiers.SecP256r1, Curve);

        protected ECPrivateKeyParameters? Private;
        protected ECPublicKeyParameters Public = null!;

        protected void Generate(ECCurve? curve = null)
        {
            // A curve naming any OID other than P-256 throws PlatformNotSupportedException in this
            // stub, unlike .NET, which also makes P-384 and P-521 keys; a curve with no OID is not
            // checked and still gets a P-256 key.
            if (curve is { } c && c.Oid?.Value is { } oid && oid != P256Oid)
                throw new PlatformNotSupportedException("Only P-256 is supported here.");
            var gen = new ECKeyPairGenerator();
            gen.Init(new ECKeyGenerationParameters(Domain, new SecureRandom()));
            var pair = gen.GenerateKeyPair();
            Private = (ECPrivateKeyParameters)pair.Private;
            Public = (ECPublicKeyParameters)pair.Public;
        }

        public int KeySize => 256;

        public byte[] ExportSubjectPublicKeyInfo() =>
            SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(Public).GetDerEncoded();

        public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
        {
            var bytes = source.ToArray();
            try
            {
                var info = SubjectPublicKeyInfo.GetInstance(Asn1Object.FromByteArray(bytes));
                Public = (ECPublicKeyParameters)PublicKeyFactory.CreateKey(info);
                bytesRead = info.GetDerEncoded().Length;
            }
            catch (Exception e) when (e is not CryptographicException)
            {
                throw new CryptographicException("Not a P-256 public key.", e);
            }
            Private = null;
        }

        public byte[] ExportPkcs8PrivateKey()
        {
            var d = Private ?? throw new CryptographicException("No private key.");
            var inner = new ECPrivateKeyStructure(256, d.D, new DerBitString(Public.Q.GetEncoded(false)), null);
            var alg = new AlgorithmIdentifier(X9ObjectIdentifiers.IdECPublicKey, SecObjectIdentifiers.SecP256r1);
            return new PrivateKeyInfo(alg, inner).GetDerEncoded();
        }

        public void ImportPkcs8PrivateKey(ReadOnlySpan<byte> source, out int bytesRead)
        {
            var bytes = source.ToArray();
            try
            {
                var info = PrivateKeyInfo.GetInstance(Asn1Object.FromByteArray(bytes));
                var key = (ECPrivateKeyParameters)PrivateKeyFactory.CreateKey(info);
                Private = new ECPrivateKeyParameters("EC", key.D, SecObjectIdentifiers.SecP256r1);
                Public = new ECPublicKeyParameters("EC", Domain.G.Multiply(key.D).Normalize(), SecObjectIdentifiers.SecP256r1);
                bytesRead = info.GetDerEncoded().Length;
            }
            catch (Exception e) when (e is not CryptographicException)
            {
                throw new CryptographicException("Not a P-256 private key.", e);
            }
        }

        public ECParameters ExportParameters(bool includePrivateParameters)
        {
            var q = Public.Q.Normalize();
            var p = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new System.Security.Cryptography.ECPoint
                {
                    X = q.AffineXCoord.GetEncoded(),
                    Y = q.AffineYCoord.GetEncoded(),
                },
            };
            if (includePrivateParameters)
                p.D = Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(32, (Private ?? throw new CryptographicException("No private key.")).D);
            return p;
        }

        /// <summary>
        /// The Curve in the parameters is ignored in this stub, so X and Y are always read as a
        /// P-256 point, unlike .NET, which imports the key on the curve the parameters name.
        /// </summary>
        public void ImportParameters(ECParameters parameters)
        {
            var point = Domain.Curve.CreatePoint(new BigInteger(1, parameters.Q.X), new BigInteger(1, parameters.Q.Y));
            Public = new ECPublicKeyParameters("EC", point, SecObjectIdentifiers.SecP256r1);
            Private = parameters.D is { Length: > 0 } d
                ? new ECPrivateKeyParameters("EC", new BigInteger(1, d), SecObjectIdentifiers.SecP256r1) : null;
        }

        protected ECPrivateKeyParameters PrivateKey => Private ?? throw new CryptographicException("No private key.");

        internal ECPublicKeyParameters PublicParameters => Public;

        /// <summary>
        /// Disposing only drops the private key in this stub, so the public key still exports and
        /// verifies afterwards, unlike .NET, where a disposed key throws ObjectDisposedException.
        /// </summary>
        public void Dispose() => Private = null;
    }

    /// <summary>Stands in for ECDsa: P-256 signing and verifying with SHA-256, P1363 signatures.</summary>
    public sealed class EcdsaKey : EcKey
    {
        public static EcdsaKey Create()
        {
            var k = new EcdsaKey();
            k.Generate();
            return k;
        }

        public static EcdsaKey Create(ECCurve curve)
        {
            var k = new EcdsaKey();
            k.Generate(curve);
            return k;
        }

        public static EcdsaKey Create(ECParameters parameters)
        {
            var k = new EcdsaKey();
            k.ImportParameters(parameters);
            return k;
        }

        private static DsaDigestSigner Signer(HashAlgorithmName hash, DSASignatureFormat format)
        {
            // Any hash but SHA-256 throws in this stub, unlike .NET's ECDsa, which also signs and
            // verifies with SHA-384 and SHA-512.
            if (hash != HashAlgorithmName.SHA256) throw new CryptographicException("Only SHA-256 is supported here.");
            return new DsaDigestSigner(new ECDsaSigner(), new Sha256Digest(),
                format == DSASignatureFormat.IeeeP1363FixedFieldConcatenation ? PlainDsaEncoding.Instance : StandardDsaEncoding.Instance);
        }

        public byte[] SignData(byte[] data, HashAlgorithmName hashAlgorithm,
            DSASignatureFormat signatureFormat = DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
        {
            var s = Signer(hashAlgorithm, signatureFormat);
            s.Init(true, new ParametersWithRandom(PrivateKey, new SecureRandom()));
            s.BlockUpdate(data, 0, data.Length);
            return s.GenerateSignature();
        }

        public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm,
            DSASignatureFormat signatureFormat = DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
        {
            var s = Signer(hashAlgorithm, signatureFormat);
            s.Init(false, Public);
            s.BlockUpdate(data, 0, data.Length);
            try { return s.VerifySignature(signature); }
            catch (Exception) { return false; }
        }
    }

    /// <summary>Stands in for ECDiffieHellman's public half.</summary>
    public sealed class EcdhPublicKey
    {
        /// <summary>
        /// This stub only carries the key for DeriveRawSecretAgreement, unlike .NET's
        /// ECDiffieHellmanPublicKey, which can also export itself.
        /// </summary>
        internal EcdhPublicKey(ECPublicKeyParameters key) => Key = key;
        internal ECPublicKeyParameters Key { get; }
    }

    /// <summary>Stands in for ECDiffieHellman: P-256 key agreement giving the raw 32-byte x coordinate.</summary>
    public sealed class EcdhKey : EcKey
    {
        public static EcdhKey Create()
        {
            var k = new EcdhKey();
            k.Generate();
            return k;
        }

        public static EcdhKey Create(ECCurve curve)
        {
            var k = new EcdhKey();
            k.Generate(curve);
            return k;
        }

        public EcdhPublicKey PublicKey => new(Public);

        public byte[] DeriveRawSecretAgreement(EcdhPublicKey otherPartyPublicKey)
        {
            var agreement = new ECDHBasicAgreement();
            agreement.Init(PrivateKey);
            return Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(32, agreement.CalculateAgreement(otherPartyPublicKey.Key));
        }
    }
}
