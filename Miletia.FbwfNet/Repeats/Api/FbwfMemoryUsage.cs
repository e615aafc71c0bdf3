/*
 * Sequential layout of four unsigned 32-bit memory figures: current and next cache threshold,
 * directory-structure size and file-data size.
 */
using System.Runtime.InteropServices;

namespace Miletia.FbwfNet.Api
{
    internal struct FbwfMemoryUsage
    {
        [MarshalAs(UnmanagedType.U4)]
        public uint CurrentCacheThreshold;
        [MarshalAs(UnmanagedType.U4)]
        public uint NextCacheThreshold;
        [MarshalAs(UnmanagedType.U4)]
        public uint DirStructure;
        [MarshalAs(UnmanagedType.U4)]
        public uint FileData;
    }
}
