using System;

namespace Obtanix.Can.RP1210
{
  // Byte 0 of the RP1210_GetHardwareStatus block: flags in the lower nibble
  [Flags]
  public enum RP1210HardwareStatus : byte
  {
    /// <summary>
    /// Values combine bitwise; callers mask the byte with 0x0F before casting, so upper bits never
    /// appear.
    /// </summary>
    None = 0,
    HardwareDeviceLocated = 0x01,
    AdapterConnected = 0x02,
    AdapterError = 0x04,
    AdapterBusy = 0x08
  }
}
