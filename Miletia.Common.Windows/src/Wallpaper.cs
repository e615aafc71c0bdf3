using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Miletia.Common.Windows
{
    /// <summary>
    /// Re-applies the wallpaper already stored for the current user under
    /// HKCU\Control Panel\Desktop, so the desktop shows it without a new logon.
    /// </summary>
    public class Wallpaper : IDisposable
    {
        private const int SPI_SETDESKWALLPAPER = 0x0014;
        private const int SPIF_UPDATEINIFILE = 0x01;
        private const int SPIF_SENDWININICHANGE = 0x02;

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SystemParametersInfo(int uAction, int uParam, string lpvParam, int fuWinIni);

        private readonly RegistryKey desktopKey = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop");

        public void UpdateDesktop()
        {
            string path = desktopKey?.GetValue("Wallpaper") as string;
            if (string.IsNullOrEmpty(path))
                throw new InvalidOperationException("No wallpaper is set for the current user");
            if (!SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, path, SPIF_UPDATEINIFILE | SPIF_SENDWININICHANGE))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        public void Dispose()
        {
            desktopKey?.Close();
        }
    }
}
