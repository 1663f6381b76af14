using System.Runtime.InteropServices;

namespace BelvaZo.Core
{
    /// <summary>
    /// A 64-bit number seen as its low and high 32-bit words, as the Win32 size and time fields
    /// store it.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct LongUintUnion
    {
        [FieldOffset(0)]
        public long Number;

        [FieldOffset(0)]
        public uint Low;

        [FieldOffset(4)]
        public uint High;
    }
}
