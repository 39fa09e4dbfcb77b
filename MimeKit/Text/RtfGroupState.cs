/*
 * Holds the formatting and destination state of one RTF group as a value type, with its on/off
 * settings packed as bits in a single RtfStateFlags field. The read-only properties each test one
 * bit, SetFlag sets or clears one bit, and equality compares every field so that two group states
 * can be told apart.
 */
using System;

namespace MimeKit.Text {
    internal struct RtfGroupState : IEquatable<RtfGroupState>
    {
        public RtfDestination Destination;
        public RtfAlignment Alignment;
        public RtfVerticalAlignment VerticalAlignment;
        public RtfStateFlags Flags;
        public int Font;
        public int FontSize;
        public int ForegroundColor;
        public int BackgroundColor;
        public int UnicodeSkip;
        public string Hyperlink;

        public readonly bool Bold {
            get { return (Flags & RtfStateFlags.Bold) != 0; }
        }

        public readonly bool Italic {
            get { return (Flags & RtfStateFlags.Italic) != 0; }
        }

        public readonly bool Underline {
            get { return (Flags & RtfStateFlags.Underline) != 0; }
        }

        public readonly bool Strike {
            get { return (Flags & RtfStateFlags.Strike) != 0; }
        }

        public readonly bool Hidden {
            get { return (Flags & RtfStateFlags.Hidden) != 0; }
        }

        public readonly bool InTable {
            get { return (Flags & RtfStateFlags.InTable) != 0; }
        }

        public readonly bool HtmlRtf {
            get { return (Flags & RtfStateFlags.HtmlRtf) != 0; }
        }

        public void SetFlag (RtfStateFlags flag, bool value)
        {
            if (value)
                Flags |= flag;
            else
                Flags = (RtfStateFlags) ((ushort) Flags & ~((ushort) flag));
        }

        public readonly bool Equals(RtfGroupState other)
        {
            return Destination == other.Destination && Alignment == other.Alignment &&
                VerticalAlignment == other.VerticalAlignment && Flags == other.Flags && Font == other.Font &&
                FontSize == other.FontSize && ForegroundColor == other.ForegroundColor &&
                BackgroundColor == other.BackgroundColor && UnicodeSkip == other.UnicodeSkip &&
                ReferenceEquals (Hyperlink, other.Hyperlink);
        }

        public override readonly bool Equals(object obj)
        {
            if (obj is RtfGroupState state)
                return Equals(state);

            return false;
        }

        public override readonly int GetHashCode()
        {
            // Shifting Flags left by 16 keeps its bits apart from the low bits of Font. The hash
            // leaves out Alignment, VerticalAlignment, UnicodeSkip and Hyperlink, and uses only
            // the low 8 bits of Destination.
            return ((ushort) Flags << 16) ^ Font ^ (FontSize << 8) ^ ForegroundColor ^
                (BackgroundColor << 4) ^ (byte) Destination;
        }
    }
}
