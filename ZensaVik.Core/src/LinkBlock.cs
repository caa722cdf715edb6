/*
 * Carries a reason, its short wording and a LinkFix as one immutable value.
 */
namespace ZensaVik.Core;

public sealed record LinkBlock(string Why, string Short, LinkFix Fix);
