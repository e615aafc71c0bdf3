/*
 * Two fixed 32-char UTF-16 arrays, device name then volume ID, 64 bytes each and 128 bytes in
 * total.
 */
using System.Runtime.InteropServices;

namespace Miletia.EwfNet.Api
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct EwfVolumeDesc
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = EwfApi.EWF_MAX_DEVICE_NAME_LENGTH)]
        public char[] DeviceName;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = EwfApi.EWF_VOLUME_ID_SIZE)]
        public char[] VolumeID;
    }
}
