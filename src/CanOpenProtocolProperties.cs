/*
 * Holds CANopen protocol settings: a timeout, raising PropertyChanged whenever it is set, and a
 * fixed refusal of multiple connections.
 */
using System;
using Obtanix.DataAccess;

namespace Obtanix.Can
{
    [Serializable]
    public class CanOpenProtocolProperties : IProtocolProperties
    {
        internal const string Name = "CANopen";

        private TimeSpan _timeout;

        [field: NonSerialized]
        public event Action PropertyChanged;

        internal static TimeSpan DefaultTimeOutTime = new TimeSpan(0, 0, 0, 1, 500);//1.5 seconds

        public CanOpenProtocolProperties(TimeSpan timeout)
        {
            _timeout = timeout;
        }

        public TimeSpan Timeout
        {
            get { return _timeout; }
            set
            {
                _timeout = value;
                SignalPropertyChanged();
            }
        }

        public bool AreValid
        {
            get
            {
                // Both bounds are inclusive: the 1.5 s default passes, while 0.4 s or 3.5 s fail.
                return ((_timeout >= TimeSpan.FromSeconds(0.5)) && (_timeout <= TimeSpan.FromSeconds(3.0)));
            }
        }

        public bool SupportsMultipleConnections
        {
            // Because this is false, CanNetwork.CanConnect refuses further connections while a
            // channel is open.
            get { return false; }
        }

        public override string ToString()
        {
            return Name;
        }

        private void SignalPropertyChanged()
        {
            if (PropertyChanged != null)
            {
                PropertyChanged();
            }
        }
    }
}
