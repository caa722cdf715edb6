/*
 * Three hygiene categories; Received is the zero default value.
 */
namespace ZensaVik.Core;

public enum HygieneKind
{
    Received,
    Transfer,
    Original,
}
