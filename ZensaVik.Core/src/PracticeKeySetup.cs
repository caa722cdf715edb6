/*
 * Four practice-key setup states; Unavailable is the zero default.
 */
namespace ZensaVik.Core;

public enum PracticeKeySetup
{
    Unavailable,
    Create,
    Enter,
    Ready,
}
