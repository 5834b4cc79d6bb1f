/*
 * Selects a fixed CAN bit rate of 125, 250, 500 or 1000 kbit/s, or auto detection.
 */
namespace Obtanix.Can
{
    public enum BaudRateMode
    {
        AutoDetection,
        Baud_125KBit,
        Baud_250KBit,
        Baud_500KBit,
        Baud_1000KBit
    }
}
