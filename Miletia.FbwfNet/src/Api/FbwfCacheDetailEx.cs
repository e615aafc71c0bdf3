/*
 * Holds one cache entry from FbwfFindFirstEx and FbwfFindNextEx, which enumerate through a find
 * handle; CacheSize here is 64-bit.
 */
using System.Runtime.InteropServices;

namespace Miletia.FbwfNet.Api {
    internal struct FbwfCacheDetailEx {
        [MarshalAs(UnmanagedType.U4)]
        public uint Size;

        [MarshalAs(UnmanagedType.U8)]
        public ulong CacheSize;

        [MarshalAs(UnmanagedType.U4)]
        public uint OpenHandleCount;

        [MarshalAs(UnmanagedType.U4)]
        public uint FileNameLength;

        /// <summary>
        /// The same fixed 512-element inline buffer as in FbwfCacheDetail.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
        public char[] FileName;
    }
}
