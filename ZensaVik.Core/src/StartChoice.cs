/*
 * Four start choices; Run is the zero default value.
 */
namespace ZensaVik.Core;

public enum StartChoice
{
    Run,
    OfferInstall,
    OfferUpdate,
    OpenInstalled,
}
