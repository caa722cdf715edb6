/*
 * The result of an install, update or removal: whether it worked, and why not when it didn't.
 */
namespace ZensaVik.Core;

/// <param name="Problem">A sentence for the person, when it didn't work; null when it did.</param>
public sealed record InstallResult(bool Ok, string? Problem)
{
    public static readonly InstallResult Done = new(true, null);

    public static InstallResult Failed(string problem) => new(false, problem);
}
