/*
 * DTBO table header of eight big-endian words. Program reads its entry count, entries offset and
 * total size. The offsets mirror file order after reversal, so magic sits at 28.
 */
using System;
using System.Runtime.InteropServices;

namespace DTBOPatch.Structures
{
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    internal struct DtTableHeader
    {
        [FieldOffset(28)]
        public UInt32 magic;
        [FieldOffset(24)]
        public UInt32 total_size;
        [FieldOffset(20)]
        public UInt32 header_size;
        [FieldOffset(16)]
        public UInt32 dt_entry_size;
        [FieldOffset(12)]
        public UInt32 dt_entry_count;
        [FieldOffset(8)]
        public UInt32 dt_entries_offset;
        [FieldOffset(4)]
        public UInt32 page_size;
        [FieldOffset(0)]
        public UInt32 version;
    }
}
