using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Miletia.Common.Logging;
using Miletia.Common.Models.DeviceConfiguration;

namespace Miletia.Adapter.Windows.DeviceConfiguration
{
    /// <summary>
    /// Reads and changes the display modes through user32, WMI and the video registry keys.
    /// </summary>
    public class DisplaySettings : IDisplaySettings
    {
        /// <summary>
        /// Device name of the attached secondary display found by the last GetDisplayInfo.
        /// </summary>
        private static string secondaryDevice;

        public bool Success { get; private set; }

        /// <summary>
        /// Applies resolution, colour depth and frequency to the primary display and saves them in
        /// the registry.
        /// </summary>
        public void ChangeDisplayMode(DisplayMode displayMode)
        {
            var devmode = NewDevmode();
            User_32.EnumDisplaySettings(null, User_32.ENUM_CURRENT_SETTINGS, ref devmode);
            devmode.dmPelsWidth = displayMode.Width;
            devmode.dmPelsHeight = displayMode.Height;
            devmode.dmBitsPerPel = displayMode.BitColor;
            devmode.dmDisplayFrequency = displayMode.Frequency;
            devmode.dmFields = User_32.DM_PELSWIDTH | User_32.DM_PELSHEIGHT | User_32.DM_BITSPERPEL | User_32.DM_DISPLAYFREQUENCY;
            var result = User_32.ChangeDisplaySettingsEx(null, ref devmode, IntPtr.Zero, User_32.CDS_UPDATEREGISTRY, IntPtr.Zero);
            Logger.GetLogger(this).Debug("ChangeDisplaySettingsEx result : {0}", result);
            Success = result == User_32.DISP_CHANGE_SUCCESSFUL;
        }

        /// <summary>
        /// Writes the mode as the default settings of every video adapter
        /// (HKLM\SYSTEM\CurrentControlSet\Control\Video\{guid}\NNNN).
        /// </summary>
        public static void ConfigurationDisplayRegistry(DisplayMode displayMode)
        {
            using (var videoKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Video"))
            {
                if (videoKey == null)
                    return;
                foreach (var adapterName in videoKey.GetSubKeyNames())
                {
                    using (var adapterKey = videoKey.OpenSubKey(adapterName))
                    {
                        if (adapterKey == null)
                            continue;
                        foreach (var deviceName in adapterKey.GetSubKeyNames())
                        {
                            using (var deviceKey = adapterKey.OpenSubKey(deviceName, true))
                            {
                                if (deviceKey == null || deviceKey.GetValue("DefaultSettings.XResolution") == null)
                                    continue;
                                deviceKey.SetValue("DefaultSettings.XResolution", displayMode.Width, RegistryValueKind.DWord);
                                deviceKey.SetValue("DefaultSettings.YResolution", displayMode.Height, RegistryValueKind.DWord);
                                deviceKey.SetValue("DefaultSettings.BitsPerPel", displayMode.BitColor, RegistryValueKind.DWord);
                                deviceKey.SetValue("DefaultSettings.VRefresh", displayMode.Frequency, RegistryValueKind.DWord);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs "select properties from className condition" in root\cimv2 and returns each
        /// object's properties as strings (empty for null values).
        /// </summary>
        public static List<Dictionary<string, string>> GetWmiObject(string properties, string className, string condition)
        {
            var result = new List<Dictionary<string, string>>();
            using (var searcher = new ManagementObjectSearcher(string.Format("select {0} from {1} {2}", properties, className, condition)))
            {
                foreach (ManagementBaseObject wmiObject in searcher.Get())
                {
                    var values = new Dictionary<string, string>();
                    foreach (var property in wmiObject.Properties)
                        values[property.Name] = Convert.ToString(property.Value);
                    result.Add(values);
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the current mode of the primary display and of the first other display attached
        /// to the desktop; a missing display leaves its mode empty and its name "".
        /// </summary>
        public static void GetDisplayInfo(out DEVMODE primaryDevmode, out DEVMODE targetDevmode, out string primaryDeviceName, out string secondaryDeviceName)
        {
            primaryDevmode = NewDevmode();
            targetDevmode = NewDevmode();
            primaryDeviceName = string.Empty;
            secondaryDeviceName = string.Empty;
            var device = new DISPLAY_DEVICE { cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE)) };
            for (uint i = 0; User_32.EnumDisplayDevices(null, i, ref device, 0); i++)
            {
                if ((device.StateFlags & User_32.DISPLAY_DEVICE_PRIMARY_DEVICE) != 0)
                {
                    primaryDeviceName = device.DeviceName;
                    User_32.EnumDisplaySettings(device.DeviceName, User_32.ENUM_CURRENT_SETTINGS, ref primaryDevmode);
                }
                else if ((device.StateFlags & User_32.DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) != 0 && secondaryDeviceName.Length == 0)
                {
                    secondaryDeviceName = device.DeviceName;
                    User_32.EnumDisplaySettings(device.DeviceName, User_32.ENUM_CURRENT_SETTINGS, ref targetDevmode);
                }
                device.cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE));
            }
            secondaryDevice = secondaryDeviceName;
        }

        /// <summary>
        /// Places the secondary display found by GetDisplayInfo above, below, left or right of the
        /// primary one; Internal and Clone are topologies and move nothing.
        /// </summary>
        public static void setExtendType(DisplayMode displayMode, DEVMODE targetDevmode)
        {
            if (string.IsNullOrEmpty(secondaryDevice))
                return;
            switch (displayMode.ExtendType)
            {
                case ExtendAction.Right:
                    targetDevmode.dmPositionX = displayMode.Width;
                    targetDevmode.dmPositionY = 0;
                    break;
                case ExtendAction.Left:
                    targetDevmode.dmPositionX = -targetDevmode.dmPelsWidth;
                    targetDevmode.dmPositionY = 0;
                    break;
                case ExtendAction.Down:
                    targetDevmode.dmPositionX = 0;
                    targetDevmode.dmPositionY = displayMode.Height;
                    break;
                case ExtendAction.Up:
                    targetDevmode.dmPositionX = 0;
                    targetDevmode.dmPositionY = -targetDevmode.dmPelsHeight;
                    break;
                default:
                    return;
            }
            targetDevmode.dmFields = User_32.DM_POSITION;
            User_32.ChangeDisplaySettingsEx(secondaryDevice, ref targetDevmode, IntPtr.Zero, User_32.CDS_UPDATEREGISTRY | User_32.CDS_NORESET, IntPtr.Zero);
            User_32.ChangeDisplaySettingsEx(null, IntPtr.Zero, IntPtr.Zero, 0, IntPtr.Zero);
        }

        private static DEVMODE NewDevmode()
        {
            return new DEVMODE { dmSize = (short)Marshal.SizeOf(typeof(DEVMODE)) };
        }
    }
}
