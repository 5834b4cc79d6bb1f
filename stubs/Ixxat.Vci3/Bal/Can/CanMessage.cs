// Stand-in for Ixxat VCI 3 .NET: two virtual devices, each with one CAN bus resource, on one virtual bus.
namespace Ixxat.Vci3.Bal.Can
{
    public struct CanMessage
    {
        private byte[] _data;

        public CanMsgFrameType FrameType { get; set; }
        public bool ExtendedFrameFormat { get; set; }
        public bool RemoteTransmissionRequest { get; set; }
        public uint Identifier { get; set; }
        public byte DataLength { get; set; }

        public byte this[int index]
        {
            get { return _data == null ? (byte)0 : _data[index]; }
            set
            {
                if (_data == null)
                {
                    _data = new byte[8];
                }
                _data[index] = value;
            }
        }
    }
}
