/*
 * One 32-bit token word laid out at offset zero.
 */
using System;
using System.Runtime.InteropServices;

namespace DTBOPatch.Structures
{
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    internal struct FtdNop
    {
        [FieldOffset(0)]
        public UInt32 magic;
    }
}
