/*
 * The other half of FileChecklist.Entry: its two marks read from the times they were made, so an
 * entry is previewed or ticked exactly while that time is set.
 */
namespace ZensaVik.Core;

public sealed partial class FileChecklist
{
    public sealed partial record Entry
    {
        /// <summary>Ticked as checked: CheckedAt is set.</summary>
        public bool Checked => CheckedAt != null;

        /// <summary>Opened in Preview and check: PreviewedAt is set.</summary>
        public bool Previewed => PreviewedAt != null;
    }
}
