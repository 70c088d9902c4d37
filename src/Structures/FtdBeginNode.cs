/*
 * Single 4-byte token; Program uses its size to locate the node name.
 */
using System;
using System.Runtime.InteropServices;

namespace DTBOPatch.Structures
{
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    internal struct FtdBeginNode
    {
        [FieldOffset(0)]
        public UInt32 magic;
    }
}
