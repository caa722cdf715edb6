/*
 * Update responses None, Tell or Download; None is the default.
 */
namespace ZensaVik.Core.Updates;

public enum UpdateAction
{
    None,
    Tell,
    Download,
}
