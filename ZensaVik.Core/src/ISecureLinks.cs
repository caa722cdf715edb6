/*
 * Reports whether secure links are available and a reason string.
 */
namespace ZensaVik.Core;

public interface ISecureLinks
{
    bool Available { get; }
    string Why { get; }
}
