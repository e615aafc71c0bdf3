/*
 * Holds one cache entry, filled in by FbwfFindFirst and then FbwfFindNext while enumerating a
 * volume's write cache.
 */
using System.Runtime.InteropServices;

namespace Miletia.FbwfNet.Api {
    internal struct FbwfCacheDetail {
        [MarshalAs(UnmanagedType.U4)]
        public uint CacheSize;

        [MarshalAs(UnmanagedType.U4)]
        public uint OpenHandleCount;

        [MarshalAs(UnmanagedType.U4)]
        public uint FileNameLength;

        /// <summary>
        /// A fixed inline buffer of 512 elements.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
        public char[] FileName;
    }
}
