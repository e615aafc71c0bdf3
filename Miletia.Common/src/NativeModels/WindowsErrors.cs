/*
 * Interop types for Windows calls: a service configuration constant, service start modes, WTS
 * client address and session structs laid out sequentially for marshaling, impersonation and token
 * type values, and FormatMessage flags.
 */
using System.Runtime.InteropServices;

namespace Miletia.Common.NativeModels
{
    public static class Constants
    {
        public const int SERVICE_CONFIG_DELAYED_AUTO_START_INFO = 3;
    }

    public enum ServiceStartMode
    {
        Unknown = 0,
        Boot = 1,
        System = 2,
        Auto = 3,
        DelayedAuto = 4,
        Manual = 5,
        Disabled = 6,
        SERVICE_DEMAND_START = Manual
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WTS_CLIENT_ADDRESS
    {
        public System.Net.Sockets.AddressFamily AddressFamily;
        /// <summary>
        /// SizeConst makes the marshaler embed exactly 20 bytes inline in the native struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] Address;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WTS_SESSION_INFO
    {
        public int SessionID;
        /// <summary>
        /// Marshaled as a pointer to a null-terminated ANSI string, not as inline characters.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        public string WinStationName;
        public WTS_CONNECTSTATE_CLASS State;
    }
    
    public enum IMPERSONATION_LEVEL
    {
        SecurityAnonymous = 0,
        SecurityIdentification = 1,
        SecurityImpersonation = 2,
        SecurityDelegation = 3
    }

    public enum TOKEN_TYPE
    {
        TokenPrimary = 1,
        TokenImpersonation = 2
    }

    /// <summary>
    /// Each value is a single bit, so the flags combine with the | operator; for example
    /// ALLOCATE_BUFFER | FROM_SYSTEM is 256 + 4096 = 4352.
    /// </summary>
    [System.Flags]
    public enum FORMAT_MESSAGE : uint
    {
        ALLOCATE_BUFFER = 256,
        IGNORE_INSERTS = 512,
        FROM_SYSTEM = 4096,
        ARGUMENT_ARRAY = 8192,
        FROM_HMODULE = 2048,
        FROM_STRING = 1024
    }
}
