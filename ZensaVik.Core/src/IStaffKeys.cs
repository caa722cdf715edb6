/*
 * Staff key operations: read or create, sign bytes, key agreement, delete, registration, account
 * hash and display name.
 */
using ZensaVik.Crypto;

namespace ZensaVik.Core;

public interface IStaffKeys
{
    StaffKeyInfo Current();
    StaffKeyInfo Create();
    byte[] Sign(byte[] data);
    IKeyAgreement KeyAgreement();
    void Delete();
    StaffKeyRegistrationInfo Registration { get; set; }
    byte[] AccountHash();
    string DisplayName();
}
