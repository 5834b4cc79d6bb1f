/*
 * Wraps the Kvaser canRead flags word. HasErrors reports whether any error-frame, wiring, overrun
 * or bus-error bit is set, and IsExtendedFormat reads the extended-id bit. ToString builds a
 * readable label list, and equality and hashing use the raw word alone.
 */
using System;
using System.Collections.Generic;

namespace Obtanix.Can.Kvaser
{
    public class MessageFlags : IEquatable<MessageFlags>
    {
        private const int canMSG_EXT = 0x0004;
        private const int canMSG_NERR = 0x0010;
        private const int canMSG_ERROR_FRAME = 0x0020;
        private const int canMSGERR_HW_OVERRUN = 0x0200;
        private const int canMSGERR_SW_OVERRUN = 0x0400;
        private const int canMSGERR_STUFF = 0x0800;
        private const int canMSGERR_FORM = 0x1000;
        private const int canMSGERR_CRC = 0x2000;
        private const int canMSGERR_BIT0 = 0x4000;
        private const int canMSGERR_BIT1 = 0x8000;

        /// <summary>
        /// The extended-id bit is not part of this mask. For example, flags 0x0004 give HasErrors
        /// false, while 0x0024 give true because the error-frame bit is set.
        /// </summary>
        private const int ErrorFlagsMask = (canMSG_ERROR_FRAME | canMSG_NERR | canMSGERR_HW_OVERRUN | canMSGERR_SW_OVERRUN | canMSGERR_STUFF | canMSGERR_FORM | canMSGERR_CRC | canMSGERR_BIT0 | canMSGERR_BIT1);

        private int _flags;

        public MessageFlags(int flags)
        {
            this._flags = flags;
        }

        public bool HasErrors { get { return IsFlagSet(ErrorFlagsMask); } }

        public override bool Equals(object obj)
        {
            MessageFlags o = obj as MessageFlags;
            return ((o != null) && Equals(o));
        }

        public bool Equals(MessageFlags other)
        {
            return (this._flags == other._flags);
        }

        public override int GetHashCode()
        {
            return _flags;
        }

        public override string ToString()
        {
            List<string> labels = new List<string>();

            if (IsFlagSet(canMSG_ERROR_FRAME)) { labels.Add("Error Frame"); }
            if (IsFlagSet(canMSG_NERR)) { labels.Add("Bus wiring fault"); }
            // Both overrun bits share one label, which appears once whether one or both are set.
            if (IsFlagSet(canMSGERR_HW_OVERRUN | canMSGERR_SW_OVERRUN)) { labels.Add("HW/SW buffer overrun"); }
            if (IsFlagSet(canMSGERR_STUFF)) { labels.Add("Stuff error"); }
            if (IsFlagSet(canMSGERR_FORM)) { labels.Add("Form error"); }
            if (IsFlagSet(canMSGERR_CRC)) { labels.Add("Crc error"); }
            if (IsFlagSet(canMSGERR_BIT0)) { labels.Add("Sent dom, read rec"); }
            if (IsFlagSet(canMSGERR_BIT1)) { labels.Add("Sent rec, read dom"); }
            // For example, flags 0x2020 produce "flags = 0x2020 [Error Frame | Crc error]"; flags
            // 0 produce "flags = 0x0 []".
            return string.Format("flags = 0x{0:x} [{1}]", _flags, string.Join(" | ", labels));
        }

        /// <summary>
        /// True when any bit of the mask is set, not only when all of them are.
        /// </summary>
        private bool IsFlagSet(uint mask)
        {
            return ((_flags & mask) != 0);
        }

        public bool IsExtendedFormat
        {
            get { return IsFlagSet(canMSG_EXT); }
        }
    }
}
