/*
 * Finds the highest .NET Framework version recorded under the local machine's NDP registry key and
 * returns it as a string. GetFrameworkVersion walks each version subkey and asks GetDotNetVersion
 * to read its Install and Version values. It keeps the largest result it gets.
 */
namespace Miletia.Common.Manager.Windows
{
    using Microsoft.Win32;
    using System;
    public class Utils
    {
        public string GetFrameworkVersion()
        {
            string version = string.Empty;
            Version minVersion = new Version(0, 0, 0, 0);

            if (Environment.OSVersion.Platform != PlatformID.MacOSX
                && Environment.OSVersion.Platform != PlatformID.Xbox
                && Environment.OSVersion.Platform != PlatformID.Unix)
            {
                var subKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP");
                if (subKey != null)
                {
                    var subKeys = subKey.GetSubKeyNames();
                    Version tempVersion = null;
                    foreach (string key in subKeys)
                    {
                        var registryKey = subKey.OpenSubKey(key);
                        if (registryKey != null)
                        {
                            // v4 keys keep their data under Client or Full; Full is read only when
                            // Client yields null.
                            if (key.StartsWith("v4"))
                            {
                                tempVersion = GetDotNetVersion(registryKey.OpenSubKey("Client"), key)
                                    ?? GetDotNetVersion(registryKey.OpenSubKey("Full"), key);
                            }
                            else
                            {
                                tempVersion = GetDotNetVersion(subKey.OpenSubKey(key), key);
                            }
                        }

                        // Example: v3.5 gives "3.5.30729.4926", then v4 Full gives "4.8.04084";
                        // 4.8.4084 compares greater and replaces it.
                        if (tempVersion != null && tempVersion.CompareTo(minVersion) > 0)
                        {
                            minVersion = tempVersion;
                        }
                    }
                }

                version = minVersion.ToString();
            }

            return version;
        }

        private Version GetDotNetVersion(RegistryKey parentKey, string subVersionName)
        {
            Version assembledVersion = null;
            if (parentKey != null)
            {
                // Install is compared as text, so only a value that converts to "1" counts as
                // installed.
                if (Convert.ToString(parentKey.GetValue("Install")) == "1")
                {
                    var version = Convert.ToString(parentKey.GetValue("Version"));
                    if (!string.IsNullOrEmpty(version))
                    {
                        // A Version value that cannot be parsed makes this constructor throw, and
                        // the exception leaves GetFrameworkVersion uncaught.
                        assembledVersion = new Version(version);
                    }
                }
            }
            return assembledVersion;
        }
    }
}
