namespace ZensaVik.Core;

/// <summary>
/// A question a practice is asked before it hands a record over, what to do if the
/// answer is no, and whether it can be answered without photo ID.
/// </summary>
public sealed record ReleaseCheck(string Question, string IfNot, bool WithoutPhotoId = false);
