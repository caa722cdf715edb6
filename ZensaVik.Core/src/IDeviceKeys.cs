/*
 * Device key operations: ensure, read, sign bytes, delete, hash hardware ID.
 */
namespace ZensaVik.Core;

public interface IDeviceKeys
{
    DeviceKeyInfo Ensure();
    DeviceKeyInfo Current();
    byte[] Sign(byte[] data);
    void Delete();
    byte[] HardwareIdHash();
}
