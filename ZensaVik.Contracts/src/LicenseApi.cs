/*
 * Defines the server's device-limit error body and the published licence-key list as records, plus
 * a helper that builds the exact text a device signs for a token; device, verifier and tests must
 * produce identical bytes.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZensaVik.Contracts;

/// <summary>
/// Server error body for a device-cap denial: the error text, its code, the number of
/// devices in use, the licence's device limit, and where the devices can be managed.
/// </summary>
public sealed record DeviceLimitError(
    string Error,
    string Code,
    int DevicesInUse,
    int Limit,
    string ManageUrl);

/// <summary>
/// Canonical token signing message — device app, server verifier, and tests all byte-match.
/// </summary>
public static class TokenMessage
{
    /// <summary>
    /// The first line of every signing message, so changing it changes the bytes of every message
    /// signer and verifier compare.
    /// </summary>
    public const string Prefix = "ZensaVik-token-v1";

    /// <summary>
    /// Joins the prefix, the hyphenated lowercase "D" form of the device id, ts and the nonce with
    /// single newlines, no trailing newline; for example ts 42 and nonce "abc" give
    /// "ZensaVik-token-v1\n{guid}\n42\nabc".
    /// </summary>
    public static string For(Guid deviceId, long ts, string nonce)
        => $"{Prefix}\n{deviceId:D}\n{ts}\n{nonce}";
}

/// <summary>
/// One entry from the published licence-key registry.
/// Kid       — the key id.
/// PublicKey — the public key.
/// Starts    — when the key becomes valid.
/// Status    — the key's status.
/// KeyName   — display only: which key this kid identifies.
/// </summary>
public sealed record PublishedLicenceKey(string Kid, string PublicKey, DateTimeOffset Starts, string Status, string KeyName);

/// <summary>A list of published licence keys.</summary>
public sealed record LicenceKeyList(List<PublishedLicenceKey> Keys);
