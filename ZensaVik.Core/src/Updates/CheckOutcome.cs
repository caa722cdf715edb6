/*
 * Six outcomes of an update check; Skipped is the zero default.
 */
namespace ZensaVik.Core.Updates;

public enum CheckOutcome
{
    Skipped,
    Failed,
    UpToDate,
    Available,
    Ready,
    DownloadFailed,
}
