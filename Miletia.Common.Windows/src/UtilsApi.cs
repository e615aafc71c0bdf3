using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Miletia.Common.Windows
{
    /// <summary>
    /// Calls to the Windows API: installed memory and power actions.
    /// </summary>
    public static class UtilsApi
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetPhysicallyInstalledSystemMemory(out long totalMemoryInKilobytes);

        /// <summary>
        /// The memory installed on the board, in kilobytes; 0 when Windows cannot tell.
        /// </summary>
        public static long GetPhysicallyInstalledSystemMemory()
        {
            return GetPhysicallyInstalledSystemMemory(out long kilobytes) ? kilobytes : 0;
        }

        public static void Reboot()
        {
            Process.Start(new ProcessStartInfo("shutdown.exe", "/r /f /t 0") { CreateNoWindow = true, UseShellExecute = false });
        }

        public static void Shutdown()
        {
            Process.Start(new ProcessStartInfo("shutdown.exe", "/s /f /t 0") { CreateNoWindow = true, UseShellExecute = false });
        }
    }
}
