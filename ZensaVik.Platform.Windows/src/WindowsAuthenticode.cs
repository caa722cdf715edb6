/*
 * Checks a downloaded installer's Authenticode signature by calling WinVerifyTrust with a file
 * subject placed in unmanaged memory. It then walks the provider state that call leaves open to
 * read the first signer's certificate subject and whether that signer carries a counter-signature.
 * The verify call opens state that a second call with the close action must release. Check
 * therefore pairs the two calls in a finally block and frees the file buffer only afterwards. The
 * HRESULT, the validity verdict, the timestamp flag, the copied subject name and the file's
 * version resource come back together in one AuthenticodeResult.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using ZensaVik.Core;
using ZensaVik.Core.Updates;

namespace ZensaVik.Platform.Windows;

/// <summary>
/// Authenticode via <c>WinVerifyTrust</c>, with revocation checked on the
/// whole chain (SR-US-020). <c>WTHelperGetProvCertFromChain</c> hands back
/// a pointer rather than the struct, hence the manual read.
/// </summary>
public sealed class WindowsAuthenticode : IAuthenticode
{
    /// <summary>
    /// <c>CERT_E_REVOCATION_FAILURE</c>: the revocation server could not be
    /// reached. Accepted as success, and logged as a warning so it's
    /// diagnosable rather than invisible.
    /// </summary>
    private const int CertERevocationFailure = unchecked((int)0x800B010E);

    /// <summary>
    /// <c>CRYPT_E_REVOCATION_OFFLINE</c>: the revocation check could not
    /// run because the machine is offline. Accepted the same way as
    /// <see cref="CertERevocationFailure"/>.
    /// </summary>
    private const int CryptERevocationOffline = unchecked((int)0x80092013);

    // Flag names follow the Win32 headers this is P/Invoking.
    #pragma warning disable IDE1006

    private struct WINTRUST_DATA
    {
        /// <summary>
        /// The fields mirror the native WINTRUST_DATA in order. cbStruct is set from
        /// Marshal.SizeOf, so the size reported to the call matches this declaration.
        /// </summary>
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        /// <summary>
        /// Points at the unmanaged WINTRUST_FILE_INFO copy, because dwUnionChoice selects the file
        /// member.
        /// </summary>
        public nint pFile;
        public uint dwStateAction;
        /// <summary>
        /// Written by the verify call and read back after it. It is also the handle the close call
        /// releases.
        /// </summary>
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    /// <summary>
    /// Unicode with an LPWStr field, so the path is marshalled as a wide string when the struct is
    /// copied to unmanaged memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    /// <summary>
    /// Only read, never passed in. Check uses csCounterSigners from the copy made by
    /// PtrToStructure.
    /// </summary>
    private struct CRYPT_PROVIDER_SGNR
    {
        public uint cbStruct;
        /// <summary>
        /// The two halves of a FILETIME, kept as two uints so the layout lines up without a nested
        /// struct.
        /// </summary>
        public uint sftVerifyAsOfLow;
        public uint sftVerifyAsOfHigh;
        public uint csCertChain;
        public nint pasCertChain;
        public uint dwSignerType;
        public nint psSigner;
        public uint dwError;
        public uint csCounterSigners;
        public nint pasCounterSigners;
        public nint pChainContext;
    }

    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_WHOLECHAIN = 1;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    private const uint WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x00000080;
    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
        new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid action, ref WINTRUST_DATA data);

    [DllImport("wintrust.dll")]
    private static extern nint WTHelperProvDataFromStateData(nint stateData);

    [DllImport("wintrust.dll")]
    private static extern nint WTHelperGetProvSignerFromChain(
        nint provData, uint signerIndex, [MarshalAs(UnmanagedType.Bool)] bool counterSigner, uint counterSignerIndex);

    [DllImport("wintrust.dll")]
    private static extern nint WTHelperGetProvCertFromChain(nint sgnr, uint certIndex);

    #pragma warning restore IDE1006

    /// <inheritdoc />
    public AuthenticodeResult Check(string path)
    {
        WINTRUST_FILE_INFO file = new()
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = path,
        };
        // WINTRUST_DATA carries only a pointer to the file info, so the struct is copied into an
        // HGlobal block that must outlive both WinVerifyTrust calls.
        nint filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        Marshal.StructureToPtr(file, filePtr, false);

        // Revocation is checked on the whole chain (SR-US-020).
        WINTRUST_DATA data = new()
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
            // Silent: no Authenticode dialogs.
            dwUIChoice = WTD_UI_NONE,
            fdwRevocationChecks = WTD_REVOKE_WHOLECHAIN,
            dwUnionChoice = WTD_CHOICE_FILE,
            pFile = filePtr,
            dwStateAction = WTD_STATEACTION_VERIFY,
            // The root itself is not checked for revocation (SR-US-020).
            dwProvFlags = WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT,
        };
        // A local copy is needed because the readonly static field can't be passed by ref.
        Guid action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
        try
        {
            // hr is zero only when the signature and its chain are trusted. Any other value is a
            // failure HRESULT that is sorted out below.
            int hr = WinVerifyTrust((nint)(-1), ref action, ref data);

            // A revocation server that can't be reached, or a machine that
            // is offline, doesn't fail an otherwise valid signature; it is
            // logged as a warning instead (SR-US-020).
            bool revocationUnreachable =
                hr == CertERevocationFailure || hr == CryptERevocationOffline;
            if (revocationUnreachable)
            {
                Diag.Warn($"Update signature: Windows couldn't check revocation (0x{hr:X8}); " +
                    "accepted as the rest of the signature is valid.");
            }

            // Example: hr 0 or 0x80092013 gives true, and any other nonzero hr gives false. The
            // signer is still read below when state data exists, so an invalid result can still
            // name a signer.
            bool chainValid = hr == 0 || revocationUnreachable;

            X500DistinguishedName? signer = null;
            bool hasTimestamp = false;
            // Zero when WinVerifyTrust produced no provider state, which leaves signer null and
            // hasTimestamp false.
            if (data.hWVTStateData != 0)
            {
                nint prov = WTHelperProvDataFromStateData(data.hWVTStateData);
                if (prov != 0)
                {
                    // Index 0 with counterSigner false selects the primary signer.
                    nint sgnr = WTHelperGetProvSignerFromChain(prov, 0, false, 0);
                    if (sgnr != 0)
                    {
                        // A counter-signer on the primary signer is taken as the timestamp. Only
                        // this count is read from the copied struct.
                        hasTimestamp = Marshal.PtrToStructure<CRYPT_PROVIDER_SGNR>(sgnr)
                            .csCounterSigners != 0;
                        // Index 0 is the signing certificate itself, the first entry of the chain.
                        nint certChain = WTHelperGetProvCertFromChain(sgnr, 0);
                        if (certChain != 0)
                        {
                            // CRYPT_PROVIDER_CERT: cbStruct, then pCert,
                            // aligned to one pointer in.
                            nint certPtr = Marshal.ReadIntPtr(certChain, IntPtr.Size);
                            if (certPtr != 0)
                            {
                                using X509Certificate2 cert = new(certPtr);

                                // Copied out, as the certificate is disposed here.
                                signer = new X500DistinguishedName(cert.SubjectName.RawData);
                                // Logged for diagnosis only. The verdict comes from hr alone.
                                Diag.Info($"Update signature: signed by {cert.Subject}; " +
                                    $"issued by {cert.Issuer}; timestamp {(hasTimestamp ? "yes" : "no")}.");
                            }
                        }
                    }
                }
            }

            // FileVersion is read after the trust check and doesn't depend on it.
            return new AuthenticodeResult(chainValid, hr, hasTimestamp, signer, FileVersion(path));
        }
        finally
        {
            // Reuses the same data with the close action, so the state handle from the verify call
            // is released even when reading the signer throws. The file buffer is freed only
            // afterwards, because data still points to it.
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrust((nint)(-1), ref action, ref data);
            Marshal.FreeHGlobal(filePtr);
        }
    }

    /// <summary>
    /// The installer's own <c>FileVersion</c> resource. Null if it can't
    /// be read.
    /// </summary>
    private static string? FileVersion(string path)
    {
        // A missing or unreadable file yields null instead of failing the whole check.
        try { return FileVersionInfo.GetVersionInfo(path).FileVersion; }
        catch (Exception ex) when (ex is FileNotFoundException or IOException) { return null; }
    }
}
