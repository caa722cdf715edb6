/*
 * Whether start-with-Windows is available, and its on/off setting.
 */
namespace ZensaVik.Core;

public interface IStartWithWindows
{
    bool Available { get; }
    bool StartsWithWindows { get; set; }
}
