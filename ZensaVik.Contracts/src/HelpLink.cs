namespace ZensaVik.Contracts;

/// <summary>One link a Help card offers.</summary>
public sealed record HelpLink(string Label, string Url);
