/*
 * Sequential Unicode layout of one level: a 32-char name (64 bytes), a FILETIME end time and a
 * 64-bit data size.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Miletia.EwfNet.Api
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct EwfLevelDesc
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = EwfApi.EWF_MAX_LEVEL_NAME_LENGTH)]
        public char[] LevelName;

        public System.Runtime.InteropServices.ComTypes.FILETIME LevelEndTime;

        public long LevelDataSize;
    }
}
