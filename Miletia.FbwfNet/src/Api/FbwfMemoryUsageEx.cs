/*
 * The 64-bit form of FbwfMemoryUsage, written by FbwfGetMemoryUsageEx, so figures above 2^32 are
 * not cut off.
 */
using System.Runtime.InteropServices;

namespace Miletia.FbwfNet.Api {
    internal struct FbwfMemoryUsageEx {
        [MarshalAs(UnmanagedType.U4)]
        public uint Size;

        /// <summary>
        /// Size and Reserved take 8 bytes, so CurrentCacheThreshold starts at offset 8.
        /// </summary>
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
