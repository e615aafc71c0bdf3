/*
 * Written by FbwfGetMemoryUsage with the current and next-session cache thresholds plus usage,
 * each as a 32-bit unsigned value.
 */
using System.Runtime.InteropServices;

namespace Miletia.FbwfNet.Api {
    public struct FbwfMemoryUsage {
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
