/*
 * The default sequential layout puts VolumeSize at offset 8, after 4 padding bytes. With SizeConst
 * 1, marshalling copies only the first EwfVolumeDesc, so any further descriptors must be read from
 * the native pointer by offset.
 */
using System.Runtime.InteropServices;

namespace Miletia.EwfNet.Api
{
    internal struct EwfOverlayStoreConfig
    {
        [MarshalAs(UnmanagedType.U4)] public uint FormatVersion;

        public long VolumeSize;

        [MarshalAs(UnmanagedType.U4)] public uint NumSegments;

        [MarshalAs(UnmanagedType.U4)] public uint FreeSegments;

        [MarshalAs(UnmanagedType.U4)] public uint SegmentSize;

        [MarshalAs(UnmanagedType.U4)] public uint MaxVolumes;

        [MarshalAs(UnmanagedType.U4)] public uint NumVolumes;

        public ushort MaxLevels;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)] 
        public EwfVolumeDesc[] VolumeDescArray;
    }
}
