/*
 * Records for a text send request and its returned status.
 */
namespace ZensaVik.Contracts;

public sealed record SmsSendRequest(string To, string Password, string? Reference = null);
public sealed record SmsStatusResponse(string Id, string Status);
