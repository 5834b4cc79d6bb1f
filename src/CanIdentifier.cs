using System;
using System.Security.Permissions;

namespace Obtanix.Can
{
    /// <summary>
    /// Uniquely identifies a CAN Standard or Extended message in the CAN network.
    /// </summary>
    [Serializable]
    public class CanIdentifier : IEquatable<CanIdentifier>
    {
        /// <summary>
        /// Extended ids use 29 bits and standard ids 11; bit 31 carries the extended flag in the
        /// packed uint form.
        /// </summary>
        private const uint ExtendedMaxValue = 0x1FFFFFFF;
        private const uint StandardMaxValue = 0x7FF;
        private const uint MostSignificantBitMask = 0x80000000;

        public enum SizeEnum
        {
            Standard,
            Extended
        }
        public SizeEnum Size;

        public readonly uint Value;

        /// <summary>
        /// Construct a CanIdentifier with the given value.
        /// </summary>
        /// <param name="size">The identifier size.</param>
        /// <param name="value">The identifier value.</param>
        public CanIdentifier(SizeEnum size, uint value)
        {
            // The limit depends on size, so 0x800 is accepted as Extended but throws as Standard.
            var maxValue = (size == SizeEnum.Extended ? ExtendedMaxValue : StandardMaxValue);
            if (value > maxValue)
            {
                throw new ArgumentOutOfRangeException("value", String.Format("Invalid {0} CAN id value (0x{1:X}).", size, value));
            }

            Size = size;
            Value = value;
        }

        public CanIdentifier(bool isExtended, uint value)
            : this((isExtended ? SizeEnum.Extended : SizeEnum.Standard), value)
        { }

        public bool Equals(CanIdentifier other)
        {
            return ((other != null) && (Size == other.Size) && (Value == other.Value));
        }
        public override bool Equals(object obj)
        {
            return Equals(obj as CanIdentifier);
        }
        public override int GetHashCode()
        {
            return (Size.GetHashCode() ^ Value.GetHashCode());
        }

        /// <summary>
        /// Returns True if the ID is an extended ID being used.
        /// </summary>
        public bool IsExtended
        {
            get { return Size == SizeEnum.Extended; }
            set
            {
                if (value) { Size = SizeEnum.Extended; }
                else { Size = SizeEnum.Standard; }
            }
        }

        public override string ToString()
        {
            // Pads to 8 hex digits for extended ids and 3 for standard ones, e.g. 0x1A prints as
            // "0000001A" or "01A".
            return string.Format(IsExtended ? "{0:X8}" : "{0:X3}", Value);
        }

        /// <summary>
        /// The most significant bit indicates whether this is an extended frame
        /// if it's set.  The remaining bits are the ID.
        /// </summary>
        public static CanIdentifier FromUInt(uint idAsUInt)
        {
            // Example: 0x80000123 gives extended id 0x123 and 0x00000123 gives standard id 0x123;
            // a standard value above 0x7FF throws in the constructor.
            bool isExtended = ((idAsUInt & MostSignificantBitMask) != 0);
            uint id = (idAsUInt & ~MostSignificantBitMask);
            return new CanIdentifier(isExtended, id);
        }

        /// <summary>
        /// Construct id by combining value with most significant bit if
        /// it's an extended frame.
        /// </summary>
        public uint AsUint
        {
            get
            {
                // Inverse of FromUInt: extended id 0x123 yields 0x80000123, standard id 0x123
                // yields 0x123.
                uint idAsUint = Value;
                if (IsExtended)
                {
                    idAsUint |= MostSignificantBitMask;
                }
                return idAsUint;
            }
        }
    }
}
