/*
 * Provides two static helpers: one maps the running platform to an OperatingSystemType and logs
 * the result, and the other collects log files. DumpLogs copies every file whose name starts with
 * "Log" from a source directory into a "DumpLogs" folder, which it creates or empties first.
 */
using System;
using System.IO;
using Miletia.Common;
using Miletia.Common.Agent;
using Miletia.Common.Logging;

namespace Miletia.Adapter.Common.Utils
{
    public static class AgentUtils
    {
        public static OperatingSystemType GetOperatingSystemType()
        {
            OperatingSystemType operatingSystemType;
            // Windows-family platforms and Unix take their values from OemConfiguration, MacOSX
            // maps to Mac, and any other platform falls back to Windows.
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Win32S:
                case PlatformID.Win32Windows:
                case PlatformID.Win32NT:
                case PlatformID.WinCE:
                    operatingSystemType = OemConfiguration.WindowsOS;
                    break;
                case PlatformID.Unix:
                    operatingSystemType = OemConfiguration.LinuxOS;
                    break;
                case PlatformID.MacOSX:
                    operatingSystemType = OperatingSystemType.Mac;
                    break;
                default:
                    operatingSystemType = OperatingSystemType.Windows;
                    break;
            }

            Logger.GetLogger().Info("Set the Operating System type to {0}", DeviceType.GetDescription(operatingSystemType));

            return operatingSystemType;
        }

        /// <summary>
        /// Get all the logs from the agent
        /// </summary>
        /// <param name="source">Source path.</param>
        /// <param name="destination">Destination path.</param>
        public static void DumpLogs(string source = null, string destination = null)
        {
            // Defaults to the process's current directory.
            if (source == null)
            {
                source = Environment.CurrentDirectory;
            }

            if (destination == null)
            {
                // The default destination is two levels above source: for /opt/agent/bin it
                // becomes /opt, giving /opt/DumpLogs. A source with no grandparent makes GetParent
                // return null, and the next line then fails.
                DirectoryInfo directoryInfo = Directory.GetParent(source);
                destination = Directory.GetParent(directoryInfo.FullName).FullName;
            }

            destination = string.Format("{0}{1}DumpLogs", destination, Path.DirectorySeparatorChar);

            if (!Directory.Exists(destination))
            {
                Directory.CreateDirectory(destination);
            }
            else
            {
                // Only top-level files are deleted, so subfolders stay; clearing first keeps
                // File.Copy, which does not overwrite, from clashing with an earlier dump.
                foreach (string file in Directory.GetFiles(destination))
                {
                    File.Delete(file);
                }
            }

            Logger.GetLogger().Debug("Dump logs to {0} directory", destination);

            // The scan is not recursive, and the "Log" prefix test is case-sensitive.
            foreach (string path in Directory.GetFiles(source))
            {
                FileInfo fi = new FileInfo(path);
                if (fi.Name.StartsWith("Log"))
                {
                    File.Copy(fi.FullName, string.Format("{0}{1}{2}", destination, Path.DirectorySeparatorChar, fi.Name));
                }
            }
        }
    }
}
