/*
 * Converts strings to stored form per user and back again.
 */
namespace ZensaVik.Core;

public interface ISecretStore
{
    string ProtectForUser(string plain);
    string UnprotectForUser(string stored);
}
