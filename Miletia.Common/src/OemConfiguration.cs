/*
 * Builds the names used for this software's agent, services, threads, helper executables and tray
 * process by joining the ProductName field with fixed suffixes, and holds a few OEM settings
 * beside them. Each getter formats its string again on every read and caches nothing. The agent
 * and notification names also add a platform label taken from Environment.OSVersion.Platform.
 */
using System;

namespace Miletia.Common
{
    public static class OemConfiguration
    {
        /// <summary>
        /// Maps the running platform to a label, so with ProductName "P" on Win32NT the result is
        /// "P.Agent.Windows".
        /// </summary>
        public static string AgentName
        {
            get
            {
                string platform;
                switch (Environment.OSVersion.Platform)
                {
                    case PlatformID.Win32S:
                    case PlatformID.Win32Windows:
                    case PlatformID.Win32NT:
                    case PlatformID.WinCE:
                        platform = "Windows";
                        break;
                    // A platform reported as Unix is labelled Linux.
                    case PlatformID.Unix:
                        platform = "Linux";
                        break;
                    case PlatformID.MacOSX:
                        platform = "MacOS";
                        break;
                    // Any other PlatformID value, such as Xbox, gives the label "Unknown".
                    default:
                        platform = "Unknown";
                        break;
                }
                return string.Format("{0}.Agent.{1}", ProductName, platform);
            }
        }

        public static string AgentServiceName
        {
            get
            {
                return string.Format("{0} Device Agent Service", ProductName);
            }
        }

        public static string ApplicationName
        {
            get
            {
                // Joins with a space, giving a display-style name where most other names are
                // dot-separated.
                return ProductName + " Device Agent";
            }
        }

        public static string UpdaterName
        {
            get
            {
                return string.Format("{0}.Updater", ProductName);
            }
        }

        public static string ConnectionLauncherName
        {
            get
            {
                return string.Format("{0}.ConnectionLauncher", ProductName);
            }
        }

        public static string InstallScreenLauncherName
        {
            get
            {
                return string.Format("{0}.InstallScreen.Launcher", ProductName);
            }
        }

        /// <summary>
        /// Uses the same platform switch as AgentName, so both must be changed together to keep
        /// labels consistent; on Unix it gives "P.Notification.Linux".
        /// </summary>
        public static string NotificationTrayName
        {
            get
            {
                string platform;
                switch (Environment.OSVersion.Platform)
                {
                    case PlatformID.Win32S:
                    case PlatformID.Win32Windows:
                    case PlatformID.Win32NT:
                    case PlatformID.WinCE:
                        platform = "Windows";
                        break;
                    case PlatformID.Unix:
                        platform = "Linux";
                        break;
                    case PlatformID.MacOSX:
                        platform = "MacOS";
                        break;
                    default:
                        platform = "Unknown";
                        break;
                }
                return string.Format("{0}.Notification.{1}", ProductName, platform);
            }
        }

        public static string UpdateAchieverName
        {
            get
            {
                return string.Format("{0}.Update.Achiever", ProductName);
            }
        }

        public static string RedirectionServerStartThreadName
        {
            get
            {
                // Differs from RedirectionServerThreadName only by the trailing ".start".
                return string.Format("{0}.Service.Server.Redirect.start", ProductName);
            }
        }

        public static string RedirectionServerThreadName
        {
            get
            {
                return string.Format("{0}.Service.Server.Redirect", ProductName);
            }
        }

        /// <summary>
        /// These settings are public static fields that are not readonly, so any code can reassign
        /// them at run time.
        /// </summary>
        public static OperatingSystemType WindowsOS = OperatingSystemType.NT;

        public static OperatingSystemType LinuxOS = OperatingSystemType.LinuxEmbedded;

        public static Guid ManagerSoftwareId = new Guid("F7FF3D94-39C1-4DC9-9B41-7186CC76CBEC");

        public static OemProduct OemProduct = OemProduct.Xcalibur;

        /// <summary>
        /// Every name getter reads this field when called, so reassigning it changes all names read
        /// afterwards, while earlier results keep the old value.
        /// </summary>
        public static string ProductName = "XcaliburW";

        public static string Theme = "calletra";

        public static string AgentConnectorName
        {
            get
            {
                return string.Format("{0}.AgentConnector", ProductName);
            }
        }

        public static class Tools
        {
            public static string SetWallpaperName
            {
                get
                {
                    // Includes the ".exe" extension, which the other names leave out.
                    return ProductName + ".Tools.SetWallpaper.exe";
                }
            }
        }
    }

    /// <summary>
    /// Members have no explicit values, so they number from 0 to 4 in declaration order.
    /// </summary>
    public enum OemProduct
    {
        Provconnect,
        Xcalibur,
        ETKMonitoring,
        KioskEmbeddedSystems,
        WPDeviceManagement,
    }
}
