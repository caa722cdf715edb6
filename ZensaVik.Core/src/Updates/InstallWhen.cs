/*
 * Three choices of install timing; Offer is the zero default.
 */
namespace ZensaVik.Core.Updates;

public enum InstallWhen
{
    Offer,
    WhenSafe,
    OnClick,
}
