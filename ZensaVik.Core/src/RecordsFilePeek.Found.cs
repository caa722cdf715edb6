/*
 * The other half of RecordsFilePeek.Found: whether the peek found anything at all to compare.
 */
namespace ZensaVik.Core;

public static partial class RecordsFilePeek
{
    public sealed partial record Found
    {
        /// <summary>A first name, a surname or a date of birth was found.</summary>
        public bool Any => !string.IsNullOrWhiteSpace(FirstName) || !string.IsNullOrWhiteSpace(Surname) || DateOfBirth is not null;
    }
}
