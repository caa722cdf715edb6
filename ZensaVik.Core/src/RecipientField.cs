/*
 * Three recipient fields: Name, Company and Email.
 */
namespace ZensaVik.Core;

public enum RecipientField
{
    Name,
    Company,
    Email,
}
