using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Miletia.Common.Command;
using Miletia.Common.Logging;
using Miletia.Common.Models;

namespace Miletia.Common.Windows
{
    /// <summary>
    /// Registry helpers: key paths, values, the profiles folder and the user hive mount. An
    /// instance applies a command to the users' registry: UpdateCurrentUsers to each loaded user
    /// hive, UpdateUsers to each profile hive mounted in turn under HKEY_USERS\user.
    /// </summary>
    public class UtilsRegistry
    {
        public Action<RegistryKey, ICommand<IModelCommand>> UpdateCurrentUsers { get; set; }

        public Action<ICommand<IModelCommand>> UpdateUsers { get; set; }

        /// <summary>
        /// Calls UpdateCurrentUsers with each loaded user hive (S-1-5-21 SIDs, not their _Classes).
        /// </summary>
        public void UpdateCurrentUsersParameters(ICommand<IModelCommand> command)
        {
            foreach (var sid in Registry.Users.GetSubKeyNames())
            {
                if (!sid.StartsWith("S-1-5-21") || sid.EndsWith("_Classes"))
                {
                    continue;
                }

                using (var user = Registry.Users.OpenSubKey(sid, true))
                {
                    if (user != null)
                    {
                        UpdateCurrentUsers(user, command);
                    }
                }
            }
        }

        /// <summary>
        /// Mounts the NTUSER.DAT of each profile folder and calls UpdateUsers on it. The hive of a
        /// logged-on user is in use and fails to mount: it is reached by UpdateCurrentUsersParameters.
        /// </summary>
        public void UpdateUsersParameters(ICommand<IModelCommand> command)
        {
            foreach (var profile in GetUserProfilesDirectory().GetDirectories())
            {
                var hive = Path.Combine(profile.FullName, "NTUSER.DAT");
                if (!File.Exists(hive))
                {
                    continue;
                }

                try
                {
                    LoadHiveUser(hive);
                    UpdateUsers(command);
                }
                catch (Exception ex)
                {
                    Logger.GetLogger(this).Warn("Unable to update the hive " + hive, ex);
                }
                finally
                {
                    UnloadHiveUser();
                }
            }
        }

        /// <summary>
        /// Every user hive is mounted under HKEY_USERS with this name.
        /// </summary>
        private const string USER_HIVE_NAME = "user";

        private static readonly UIntPtr HKEY_USERS = new UIntPtr(0x80000003u);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegLoadKey(UIntPtr hKey, string lpSubKey, string lpFile);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegUnLoadKey(UIntPtr hKey, string lpSubKey);

        /// <summary>
        /// Joins two key paths with a single backslash.
        /// </summary>
        public static string Combine(string key, string subKey)
        {
            return key.TrimEnd('\\') + "\\" + subKey.TrimStart('\\');
        }

        /// <summary>
        /// Deletes a value when its key exists; a missing key or value is not an error.
        /// </summary>
        public static void Delete(RegistryKey root, string subKey, string valueName)
        {
            using (var key = root.OpenSubKey(subKey, true))
            {
                key?.DeleteValue(valueName, false);
            }
        }

        /// <summary>
        /// Gives the product name the registry holds for this Windows, or the given name when
        /// there is none.
        /// </summary>
        public static string GetOperatingSystemName(string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false))
            {
                var productName = key?.GetValue("ProductName") as string;
                return string.IsNullOrWhiteSpace(productName) ? name : productName.Trim();
            }
        }

        /// <summary>
        /// The folder that holds the user profiles (ProfilesDirectory of the profile list).
        /// </summary>
        public static DirectoryInfo GetUserProfilesDirectory()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList", false))
            {
                var path = key?.GetValue("ProfilesDirectory") as string;
                return new DirectoryInfo(Environment.ExpandEnvironmentVariables(path ?? @"%SystemDrive%\Users"));
            }
        }

        /// <summary>
        /// Mounts the given NTUSER.DAT under HKEY_USERS\user.
        /// </summary>
        public static void LoadHiveUser(string hiveFile)
        {
            Privileges.Enable("SeRestorePrivilege", "SeBackupPrivilege");
            var result = RegLoadKey(HKEY_USERS, USER_HIVE_NAME, hiveFile);
            if (result != 0)
            {
                throw new Win32Exception(result, "Unable to load the user hive " + hiveFile);
            }
        }

        /// <summary>
        /// Unmounts HKEY_USERS\user; nothing mounted is only logged.
        /// </summary>
        public static void UnloadHiveUser()
        {
            var result = RegUnLoadKey(HKEY_USERS, USER_HIVE_NAME);
            if (result != 0)
            {
                Logger.GetLogger(typeof(UtilsRegistry)).Debug("Unable to unload the user hive: " + new Win32Exception(result).Message);
            }
        }
    }
}
