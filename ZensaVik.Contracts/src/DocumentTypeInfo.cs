namespace ZensaVik.Contracts;

/// <summary>
/// One document type the portal advertises as requestable.
/// <c>Code</c> is the portable name, <c>Label</c> is the human-readable
/// label, and <c>AcceptedTypes</c> lists the file-type codes the portal
/// accepts for that type.
/// </summary>
public sealed record DocumentTypeInfo(
    string Code,
    string Label,
    IReadOnlyList<string> AcceptedTypes);
