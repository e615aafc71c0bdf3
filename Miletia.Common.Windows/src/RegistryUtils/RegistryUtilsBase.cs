using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Miletia.Common.Logging;

namespace Miletia.Common.Windows.RegistryUtils
{
    /// <summary>
    /// Browses one registry hive; paths are relative to the hive root.
    /// </summary>
    public abstract class RegistryUtilsBase
    {
        private static readonly string[] UninstallKeys =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        /// <summary>
        /// The hive root, opened in the 64 bits view on a 64 bits system so that both the native
        /// and the Wow6432Node keys can be reached whatever the process bitness.
        /// </summary>
        protected abstract RegistryHive Hive { get; }

        private RegistryKey OpenRoot()
        {
            return RegistryKey.OpenBaseKey(Hive, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default);
        }

        /// <summary>
        /// Opens the given key, or gives null when it does not exist.
        /// </summary>
        public RegistryKeyUtil OpenKey(string path, bool writable = false)
        {
            using (var root = OpenRoot())
            {
                var key = root.OpenSubKey(path, writable);
                return key == null ? null : new RegistryKeyUtil(key);
            }
        }

        /// <summary>
        /// Calls the action for each direct sub key of the given key, with the sub key name; a key
        /// that cannot be read is logged and skipped.
        /// </summary>
        public void ForEachSubKey(string path, Action<RegistryKey, string> action)
        {
            using (var root = OpenRoot())
            using (var key = root.OpenSubKey(path, false))
            {
                if (key == null)
                {
                    return;
                }

                foreach (var name in key.GetSubKeyNames())
                {
                    try
                    {
                        using (var subKey = key.OpenSubKey(name, false))
                        {
                            if (subKey != null)
                            {
                                action(subKey, name);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.GetLogger(this).Warn($"Unable to read the registry key {path}\\{name}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the uninstall keys (native and 32 bits) whose display name contains the given
        /// name, ignoring case.
        /// </summary>
        public IList<RegistryKeyUtil> FindApps(string name)
        {
            var apps = new List<RegistryKeyUtil>();
            foreach (var uninstallKey in UninstallKeys)
            {
                using (var key = OpenKey(uninstallKey))
                {
                    if (key == null)
                    {
                        continue;
                    }

                    foreach (var app in key.SubKeys)
                    {
                        if (app.GetValue("DisplayName") is string displayName
                            && displayName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            apps.Add(app);
                        }
                        else
                        {
                            app.Dispose();
                        }
                    }
                }
            }

            return apps;
        }
    }
}
