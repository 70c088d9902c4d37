/*
 * Property token, value length and name offset, mirrored because the 12 bytes are reversed before
 * marshalling.
 */
using System;
using System.Runtime.InteropServices;

namespace DTBOPatch.Structures
{
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    internal struct FtdProp
    {
        [FieldOffset(8)]
        public UInt32 magic;
        [FieldOffset(4)]
        public UInt32 length;
        [FieldOffset(0)]
        public UInt32 name_index;
    }
}
