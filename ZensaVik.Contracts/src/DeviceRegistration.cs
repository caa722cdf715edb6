using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZensaVik.Contracts
{
    /// <summary>
    /// First message in Flow 2 (Activate). PC → cloud
    /// </summary>
    /// <param name="Name">A friendly name for the PC, e.g. "Reception PC". We will use this name to identify the PC in the eReferral clinical software.</param>
    /// <param name="Platform">In the form win-x64.</param>
    /// <param name="OsVersion">e.g. Microsoft Windows 11 Release Id 26200</param>
    /// <param name="AppVersion">e.g. 1.4.2</param>
    /// <param name="HardwareIdHash">From Windows, to validate the person activating is entitled to</param>
    /// <param name="SigPublicKey">Base64-encoded Ed25519 public key for the signing key that we generate on the PC.</param>
    /// <param name="EncPublicKey">Base64-encoded RSA-OAEP-SHA256 public key for the encrypting key we generate on the PC</param>
    /// <param name="KeyProtection">In the form "DPAPI-v1" or similar</param>
    public sealed record DeviceRegistration
    (
        string Name,
        string Platform,
        string OsVersion,
        string AppVersion,
        string HardwareIdHash,
        string SigPublicKey,
        string EncPublicKey,
        string KeyProtection
    );


    /// <summary>
    /// All the information needed to send the batch request, about the organisation and the PC that is sending the request.
    /// </summary>
    public sealed record ActivationResponse
    (
        Guid DeviceId,
        OrganisationInfo Organisation,
        string Licence,
        string? UserKey = null
    );

    /// <summary>
    /// This is all the information needed to send the batch request
    /// </summary>
    public sealed record OrganisationInfo
    (
        Guid Id,
        string Name,
        string Phone,
        string Email,
        string PrivacyOfficer,
        string PrivacyOfficerContact,
        string SenderId,
        string Edition,
        string? Address = null,
        string? State = null,
        string? Postcode = null,
        string? ClinicalSoftware = null
    );

    /// <summary>
    /// Body of POST /v1/auth/token
    /// </summary>
    public sealed record TokenRequest
    (
        Guid DeviceId,
        long Ts,
        string Nonce,
        string Sig
    );

    /// <summary>
    /// Response will be over HTTPS, and the access token will be in the body.
    /// It will be in JSON, with the following response body
    /// </summary>
    public sealed record TokenResponse
    (
        string AccessToken,
        int ExpiresIn,
        DateTimeOffset? CollectUntil = null
    );
}
