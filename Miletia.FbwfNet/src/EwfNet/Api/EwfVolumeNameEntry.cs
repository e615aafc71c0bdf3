/*
 * One list entry; SizeConst 1 marshals only the first character of Name.
 */
using System.Runtime.InteropServices;

namespace Miletia.EwfNet.Api
{
    internal struct EwfVolumeNameEntry
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
        public char[] Name;
    }
}
