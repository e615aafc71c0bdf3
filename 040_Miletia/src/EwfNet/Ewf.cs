using System.Runtime.InteropServices;
using Miletia.EwfNet.Api;

namespace Miletia.EwfNet
{
    internal class Ewf
    {
        internal static nint GetProtectedVolumeConfig(nint handleVolume)
        {
            return EwfApi.EwfMgrGetProtectedVolumeConfig(handleVolume);
        }

        internal static nint OpenProtected(string lpVolume)
        {
            return EwfApi.EwfMgrOpenProtected(lpVolume);
        }

        internal static bool IsEnableOnCurrentSession(string volume)
        {
            // Opens the volume, fetches its configuration and copies the native structure into
            // managed memory. Only State is read.
            var config = (EwfVolumeConfig)Marshal.PtrToStructure(GetProtectedVolumeConfig(OpenProtected(volume)), typeof(EwfVolumeConfig));
            // EWF_ENABLED is 0, so a zeroed State field also reads as enabled.
            return config.State == EwfState.EWF_ENABLED;
        }
    }
}
