/*
 * A 64-bit counterpart of FbwfMemoryUsage. The two 32-bit header words, Size and Reserved, fill 8
 * bytes, so the four ulong figures start at offset 8 with no padding.
 */
using System.Runtime.InteropServices;

namespace Miletia.FbwfNet.Api
{
    internal struct FbwfMemoryUsageEx
    {
        [MarshalAs(UnmanagedType.U4)]
        public uint Size;
        [MarshalAs(UnmanagedType.U4)]
        public uint Reserved;
        [MarshalAs(UnmanagedType.U8)]
        public ulong CurrentCacheThreshold;
        [MarshalAs(UnmanagedType.U8)]
        public ulong NextCacheThreshold;
        [MarshalAs(UnmanagedType.U8)]
        public ulong DirStructure;
        [MarshalAs(UnmanagedType.U8)]
        public ulong FileData;
    }
}
