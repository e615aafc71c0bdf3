/*
 * Reads and changes the Windows screen saver settings in two ways: live, through user32
 * SystemParametersInfo, and persistently, through the per-user Control Panel\Desktop registry
 * values. The adapter first calls SetScreenSaver for the live change, then hands
 * ConfigurationScreensaverRegistryUsers and ConfigurationScreensaverRegistryCurrentUsers to
 * UtilsRegistry, and both of those funnel into SetScreenSaverRegistry. The current state is read
 * back from the first HKEY_USERS profile that names a screen saver executable. The list of
 * available savers comes from the .scr files in the System folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Miletia.Common.Command;
using Miletia.Common.Commands.UserExperience;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.UserExperience;
using Miletia.Common.Utils;
using Miletia.Common.Windows;

namespace Miletia.Adapter.Windows.UserExperience
{
    public static class ScreenSaverConfiguration
    {
        /// <summary>
        /// SystemParametersInfo action codes; each get code is one below its matching set code.
        /// </summary>
        private const int SPI_GETSCREENSAVERACTIVE = 16;
        private const int SPI_SETSCREENSAVERACTIVE = 17;

        private const int SPI_GETSCREENSAVERTIMEOUT = 14;
        private const int SPI_SETSCREENSAVERTIMEOUT = 15;

        /// <summary>
        /// With only this flag, the set calls broadcast the setting change without asking the API
        /// to persist it; the registry values are written separately by SetScreenSaverRegistry.
        /// </summary>
        private const int SPIF_SENDWININICHANGE = 2;

        /// <summary>
        /// Value names under Control Panel\Desktop; SetScreenSaverRegistry always writes them as
        /// REG_SZ strings.
        /// </summary>
        private const string SCREEN_SAVER_ACTIVE = "ScreenSaveActive";
        private const string SCREEN_SAVER_TIMEOUT = "ScreenSaveTimeOut";
        private const string SCREEN_SAVER_EXE = "SCRNSAVE.EXE";
        /// <summary>
        /// The System folder is both where GetScreensaverList looks for .scr files and the
        /// directory that SetScreenSaverRegistry puts in front of the chosen file name.
        /// </summary>
        private static readonly string SYSTEM_PATH = Environment.GetFolderPath(Environment.SpecialFolder.System);

        /// <summary>
        /// Builds the read-only view for a command without a model: current values from the
        /// registry scan, plus the available .scr names. The command argument is not read.
        /// </summary>
        public static ConfigurationScreenSaverModel InitializeConfigurationScreenSaver(
            ConfigurationScreenSaverCommand command)
        {
            var model = GetCurrentScreensaverValues();
            model.ScreensaverList = GetScreensaverList();

            Logger.GetLogger().Debug(string.Format("ScreenSaver model : {{ IsEnabled: '{0}', Timeout: '{1}', ActiveScreensaver : '{2}' }}",
                                                   model.IsEnabled,
                                                   model.Timeout,
                                                   model.ActiveScreensaver
                                         ));

            return model;
        }

        /// <summary>
        /// Applies the enabled flag and the timeout live. Returns true unless an exception is
        /// thrown, because the bools returned by SystemParametersInfo are not inspected.
        /// </summary>
        public static bool SetScreenSaver(ConfigurationScreenSaverCommand command)
        {
            var result = false;

            Logger.GetLogger().Debug("SetScreenSaver");

            // Convert.ToInt32 maps true to 1 and false to 0, which are the values
            // SPI_SETSCREENSAVERACTIVE takes in uiParam.
            int active = Convert.ToInt32(command.Model.IsEnabled);

            try
            {
                // The active flag is set first; if that call throws, the timeout is not applied
                // and the method returns false.
                SetScreenSaverActive(active);
                SetScreenSaverTimeout(command.Model.Timeout);

                result = true;
            }
            catch (Exception ex)
            {
                Logger.GetLogger().Warn("Error during SetScreenSaver");
                Logger.GetLogger().Warn(ex);
            }

            return result;
        }

        #region User32.DLL

        /// <summary>
        /// Overload for integer output; the set calls pass a dummy int here because their value
        /// travels in uParam.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool SystemParametersInfo(int uAction,
                                                        int uParam,
                                                        ref int lpvParam,
                                                        int flags);

        /// <summary>
        /// Overload used by GetScreenSaverActive; the bool is marshalled as a 4-byte Win32 BOOL.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool SystemParametersInfo(int uAction,
                                                        int uParam,
                                                        ref bool lpvParam,
                                                        int flags);
        #endregion

        #region :::: GET / SET ::::

        private static bool GetScreenSaverActive()
        {
            var result = false;
            // If the call fails, result keeps its initial false.
            SystemParametersInfo(SPI_GETSCREENSAVERACTIVE, 0, ref result, 0);
            return result;
        }

        private static void SetScreenSaverActive(int active)
        {
            Logger.GetLogger().Debug("SetScreenSaverActive : {0}", active);
            var result = 0;
            SystemParametersInfo(SPI_SETSCREENSAVERACTIVE, active, ref result, SPIF_SENDWININICHANGE);
        }

        /// <summary>
        /// The timeout is in seconds; it stays 0 if the call fails.
        /// </summary>
        private static int GetScreenSaverTimeout()
        {
            var value = 0;
            SystemParametersInfo(SPI_GETSCREENSAVERTIMEOUT, 0, ref value, 0);
            return value;
        }

        private static void SetScreenSaverTimeout(Int32 value)
        {
            Logger.GetLogger().Debug("SetScreenSaverTimeout : {0}", value);
            var result = 0;
            SystemParametersInfo(SPI_SETSCREENSAVERTIMEOUT, value, ref result, SPIF_SENDWININICHANGE);
        }
        #endregion

        /// <summary>
        /// Returns bare file names such as "a.scr", without the directory, in the order GetFiles
        /// yields them. Returns null, not an empty list, when listing the folder throws, and
        /// callers store that null in ScreensaverList.
        /// </summary>
        public static List<string> GetScreensaverList()
        {
            var result = new List<string>();

            try
            {
                var dir = new DirectoryInfo(SYSTEM_PATH);
                foreach (FileInfo file in dir.GetFiles("*.scr"))
                {
                    result.Add(file.Name);
                }
            }
            catch (Exception e)
            {
                Logger.GetLogger().Error(e);
                result = null;
            }

            return result;
        }

        /// <summary>
        /// Takes the first user profile under HKEY_USERS whose SCRNSAVE.EXE value is non-empty. If
        /// none qualifies, or the scan throws, the model keeps its default values.
        /// </summary>
        private static ConfigurationScreenSaverModel GetCurrentScreensaverValues()
        {
            var model = new ConfigurationScreenSaverModel();
            try
            {
                foreach (var userSid in Registry.Users.GetSubKeyNames())
                {
                    // The S-1-5-21 prefix keeps local and domain account hives; the EndsWith test
                    // drops their companion "_Classes" hives.
                    if (userSid.StartsWith("S-1-5-21") && !userSid.EndsWith("Classes"))
                    {
                        var key = UtilsRegistry.Combine(UtilsRegistry.Combine(Registry.Users.Name, userSid),
                                                        @"Control Panel\Desktop");

                        // If the Desktop key is absent, GetValue returns null and ToString throws;
                        // the catch below then ends the whole scan.
                        var value = Registry.GetValue(key, SCREEN_SAVER_EXE, string.Empty).ToString();
                        if (!string.IsNullOrEmpty(value))
                        {
                            // Keeps only the file name, so "C:\Windows\system32\a.scr" becomes
                            // "a.scr", the same form that GetScreensaverList returns.
                            model.ActiveScreensaver = new FileInfo(value).Name;
                            // The value is stored as a string, so for example "600" converts to
                            // 600; a missing value falls back to 0.
                            model.Timeout = Convert.ToInt32(Registry.GetValue(key, SCREEN_SAVER_TIMEOUT, 0));
                            // Enabled only when the stored text is exactly "1"; any other text, or
                            // a missing value, counts as disabled.
                            model.IsEnabled = Registry.GetValue(key, SCREEN_SAVER_ACTIVE, string.Empty).ToString() ==
                                              "1";

                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.GetLogger().Error("Error during get current screen saver");
                Logger.GetLogger().Error(e);
            }

            return model;
        }

        /// <summary>
        /// Callback for UtilsRegistry that receives one user's registry key. It targets that key's
        /// Control Panel\Desktop; commands of other types are ignored.
        /// </summary>
        public static void ConfigurationScreensaverRegistryCurrentUsers(RegistryKey user, ICommand<IModelCommand> command)
        {
            var screenSaverCommand = command as ConfigurationScreenSaverCommand;
            string key = UtilsRegistry.Combine(user.Name, @"Control Panel\Desktop");

            if (screenSaverCommand != null && key != null)
                SetScreenSaverRegistry(screenSaverCommand, key, user);
        }

        public static void ConfigurationScreensaverRegistryUsers(ICommand<IModelCommand> command)
        {
            Logger.GetLogger().Debug("Set screensaver configuration for all users");

            var screenSaverCommand = command as ConfigurationScreenSaverCommand;

            string key = UtilsRegistry.Combine("HKEY_USERS" + @"\user\", @"Control Panel\Desktop");

            if (screenSaverCommand != null && key != null)
                SetScreenSaverRegistry(screenSaverCommand, key, Registry.Users);
        }

        /// <summary>
        /// Writes the persistent values. `key` is a full path starting with its hive name, which
        /// Registry.SetValue needs; `user` is the root that the same path is reopened under when
        /// values are deleted. Failures are logged and swallowed.
        /// </summary>
        private static void SetScreenSaverRegistry(ConfigurationScreenSaverCommand command,
                                                   string key,
                                                   RegistryKey user)
        {
            try
            {
                if (command.Model.IsEnabled)
                {
                    // Path.Combine returns ActiveScreensaver unchanged if it is already rooted;
                    // otherwise it goes under the System folder.
                    string screenSaverFileName = Path.Combine(SYSTEM_PATH, command.Model.ActiveScreensaver);

                    Registry.SetValue(key,
                                      SCREEN_SAVER_ACTIVE, "1", RegistryValueKind.String);

                    // The int timeout is written as its decimal text, matching how
                    // GetCurrentScreensaverValues reads it back.
                    Registry.SetValue(key,
                                      SCREEN_SAVER_TIMEOUT, command.Model.Timeout,
                                      RegistryValueKind.String);

                    Registry.SetValue(key,
                                      SCREEN_SAVER_EXE, screenSaverFileName,
                                      RegistryValueKind.String);
                }
                else
                {
                    Registry.SetValue(key, SCREEN_SAVER_ACTIVE, "0", RegistryValueKind.String);

                    // Drops the first path segment and its backslash, so a key of
                    // "HKEY_USERS\X\Control Panel\Desktop" becomes "X\Control Panel\Desktop",
                    // which is opened relative to `user`.
                    string subKey = key.Remove(0, key.Split('\\')[0].Length + 1);
                    var oKeyHKCU = user.OpenSubKey(subKey, true);
                    // Passing false to DeleteValue means a missing value is not an error.
                    if (oKeyHKCU != null)
                        oKeyHKCU.DeleteValue(SCREEN_SAVER_EXE, false);

                    // Drops one more segment, which leaves "Control Panel\Desktop" in the example,
                    // and opens that under HKEY_CURRENT_USER.
                    subKey = subKey.Remove(0, subKey.Split('\\')[0].Length + 1);
                    var oKeyHKLM = Registry.CurrentUser.OpenSubKey(subKey, true);
                    if (oKeyHKLM != null)
                        oKeyHKLM.DeleteValue(SCREEN_SAVER_EXE, false);
                }
            }
            catch (Exception e)
            {
                Logger.GetLogger().Error("Error during change active screensaver");
                Logger.GetLogger().Error(e);
            }

        }

    }
}
