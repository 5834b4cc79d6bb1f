// Stand-in for Ixxat VCI 3 .NET: two virtual devices, each with one CAN bus resource, on one virtual bus.
namespace Ixxat.Vci3.Bal.Can
{
    public interface ICanControl
    {
        void InitLine(CanOperatingModes operatingMode, CanBitrate bitrate);
        void SetAccFilter(CanFilter filter, uint code, uint mask);
        void AddFilterIds(CanFilter filter, uint code, uint mask);
        void StartLine();
        void ResetLine();
        int DetectBaud(ushort timeout, CanBitrate[] bitrates);
    }
}
