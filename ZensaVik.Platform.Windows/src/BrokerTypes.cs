/*
 * Types for sign-in through the Windows broker: the tokens and account it returns, and an
 * exception saying the user must act first.
 */
namespace ZensaVik.Platform.Windows;

/// <summary>A token from the Windows broker.</summary>
public sealed record BrokerToken(string AccessToken, string IdToken, string Account);

/// <summary>The broker sign-in needs the user to act before it can go on.</summary>
public sealed class BrokerUiRequiredException : Exception
{
    public BrokerUiRequiredException(string message) : base(message) { }
}
