/*
 * Table entry of eight big-endian words giving a blob's size, offset and identifiers. Its offsets
 * run backwards because the 32 bytes are reversed before marshalling.
 */
using System;
using System.Runtime.InteropServices;

namespace DTBOPatch.Structures
{
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    internal struct DtTableEntry
    {
        [FieldOffset(28)]
        public UInt32 dt_size;
        [FieldOffset(24)]
        public UInt32 dt_offset;
        [FieldOffset(20)]
        public UInt32 id;
        [FieldOffset(16)]
        public UInt32 rev;
        [FieldOffset(12)]
        public UInt32 custom1;
        [FieldOffset(8)]
        public UInt32 custom2;
        [FieldOffset(4)]
        public UInt32 custom3;
        [FieldOffset(0)]
        public UInt32 custom4;
    }
}
