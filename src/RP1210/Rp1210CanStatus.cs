using System;

namespace Obtanix.Can.RP1210
{
  // Byte 6 of the RP1210_GetHardwareStatus block: flags in the lower nibble
  [Flags]
  public enum Rp1210CanStatus : byte
  {
    /// <summary>
    /// Zero means no flag is set, and HasFlag(None) is true for every value.
    /// </summary>
    None = 0,
    CanDataSeen = 0x01,
    CanBusWarning = 0x02,
    CanBusPassive = 0x04,
    CanBusOff = 0x08
  }
}
