/*
 * Device tree blob header of ten big-endian 32-bit fields, with magic first in the file. The
 * offsets are mirrored because the 40 bytes are reversed before marshalling, so the file's first
 * word lands at offset 36.
 */
using System;
using System.Runtime.InteropServices;

namespace DTBOPatch.Structures
{
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    internal struct DtHeader
    {
        [FieldOffset(36)]
        public UInt32 magic;
        [FieldOffset(32)]
        public UInt32 totalsize;
        [FieldOffset(28)]
        public UInt32 off_dt_struct;
        [FieldOffset(24)]
        public UInt32 off_dt_strings;
        [FieldOffset(20)]
        public UInt32 off_mem_rsvmap;
        [FieldOffset(16)]
        public UInt32 version;
        [FieldOffset(12)]
        public UInt32 last_comp_version;
        [FieldOffset(8)]
        public UInt32 boot_cpuid_phys;
        [FieldOffset(4)]
        public UInt32 size_dt_strings;
        [FieldOffset(0)]
        public UInt32 size_dt_struct;
    }
}
