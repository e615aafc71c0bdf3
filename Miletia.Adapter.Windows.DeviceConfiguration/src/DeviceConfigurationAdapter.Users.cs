using System;
using System.Collections.Generic;
using System.Security.Principal;
using Microsoft.Win32;
using Miletia.Common.Command;
using Miletia.Common.Models;
using Miletia.Common.Models.DeviceConfiguration;
using Miletia.Common.Windows;
using LocalMachineRegistryUtils = Miletia.Common.Windows.RegistryUtils.LocalMachineRegistryUtils;

namespace Miletia.Adapter.Windows.DeviceConfiguration
{
    /// <summary>
    /// The users' settings: mouse, keyboard and proxy, kept in each user's registry hive.
    /// </summary>
    public partial class DeviceConfigurationAdapter
    {
        private const string MouseKey = @"Control Panel\Mouse";
        private const string KeyboardKey = @"Control Panel\Keyboard";
        private const string DesktopKey = @"Control Panel\Desktop";
        private const string PreloadKey = @"Keyboard Layout\Preload";
        private const string InternetSettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

        /// <summary>
        /// Bits of UserPreferencesMask that hold SPI_GETCURSORSHADOW (0x101A) and
        /// SPI_GETMOUSEVANISH (0x1020): bit (action - 0x1000) / 2.
        /// </summary>
        private const int CursorShadowBit = 0xD;
        private const int MouseVanishBit = 0x10;

        /// <summary>
        /// Writes the model into every user's hive, the loaded ones and each profile's NTUSER.DAT
        /// (the default profile's too, for the users to come), for their next logon; without a
        /// model, answers the settings of the user logged on.
        /// </summary>
        private static IModel ConfigurationUsers<T>(ICommand<IModelCommand> command, T model, Action<RegistryKey, T> set, Func<RegistryKey, T> get) where T : class, IModel
        {
            if (model == null)
                return GetUser(get);
            var users = new UtilsRegistry
            {
                UpdateCurrentUsers = (user, c) => set(user, model),
                UpdateUsers = c =>
                {
                    using (var user = Registry.Users.OpenSubKey("user", true))
                        set(user, model);
                }
            };
            users.UpdateUsersParameters(command);
            users.UpdateCurrentUsersParameters(command);
            return model;
        }

        /// <summary>
        /// Reads the settings of the user logged on at the console, or the default ones when
        /// nobody is.
        /// </summary>
        private static T GetUser<T>(Func<RegistryKey, T> get)
        {
            var name = UtilsWMI.GetCurrentUser();
            var sid = string.IsNullOrEmpty(name) ? ".DEFAULT" : new NTAccount(name).Translate(typeof(SecurityIdentifier)).Value;
            using (var user = Registry.Users.OpenSubKey(sid) ?? Registry.Users.OpenSubKey(".DEFAULT"))
                return get(user);
        }

        /// <summary>
        /// Sets a value under the key, making the key when missing; a null value is removed.
        /// </summary>
        private static void SetValue(RegistryKey root, string key, string name, object value)
        {
            using (var subKey = root.CreateSubKey(key))
            {
                if (value == null)
                    subKey.DeleteValue(name, false);
                else
                    subKey.SetValue(name, value);
            }
        }

        private static object GetValue(RegistryKey root, string key, string name)
        {
            using (var subKey = root.OpenSubKey(key))
                return subKey?.GetValue(name);
        }

        private static long GetNumber(RegistryKey root, string key, string name, long defaultValue)
        {
            return long.TryParse(Convert.ToString(GetValue(root, key, name)), out var value) ? value : defaultValue;
        }

        private static byte[] GetUserPreferencesMask(RegistryKey user)
        {
            return GetValue(user, DesktopKey, "UserPreferencesMask") as byte[] ?? new byte[8];
        }

        private static bool GetBit(byte[] mask, int bit)
        {
            return (mask[bit / 8] & (1 << (bit % 8))) != 0;
        }

        private static void SetBit(byte[] mask, int bit, bool value)
        {
            mask[bit / 8] = (byte)(value ? mask[bit / 8] | (1 << (bit % 8)) : mask[bit / 8] & ~(1 << (bit % 8)));
        }

        internal static void SetMouse(RegistryKey user, ConfigurationMouseModel model)
        {
            SetValue(user, MouseKey, "SwapMouseButtons", model.RightHand ? "0" : "1");
            SetValue(user, MouseKey, "DoubleClickSpeed", model.DblClickSpeed.ToString());
            SetValue(user, MouseKey, "MouseSensitivity", model.CursorSpeed.ToString());
            var mask = GetUserPreferencesMask(user);
            SetBit(mask, CursorShadowBit, model.CursorShadow);
            SetBit(mask, MouseVanishBit, model.HideCursorWhenTyping);
            SetValue(user, DesktopKey, "UserPreferencesMask", mask);
        }

        internal static ConfigurationMouseModel GetMouse(RegistryKey user)
        {
            var mask = GetUserPreferencesMask(user);
            return new ConfigurationMouseModel
            {
                RightHand = Convert.ToString(GetValue(user, MouseKey, "SwapMouseButtons")) != "1",
                DblClickSpeed = (int)GetNumber(user, MouseKey, "DoubleClickSpeed", 500),
                CursorSpeed = (int)GetNumber(user, MouseKey, "MouseSensitivity", 10),
                CursorShadow = GetBit(mask, CursorShadowBit),
                HideCursorWhenTyping = GetBit(mask, MouseVanishBit)
            };
        }

        /// <summary>
        /// Sets the repeat delay (0 to 3) and rate (0 to 31), the num lock at logon, the caret's
        /// blink rate (ms) and the first keyboard layout.
        /// </summary>
        private static void SetKeyboard(RegistryKey user, ConfigurationKeyboardModel model)
        {
            SetValue(user, KeyboardKey, "KeyboardDelay", model.RepeatDelay.ToString());
            SetValue(user, KeyboardKey, "KeyboardSpeed", model.RepeatRate.ToString());
            SetValue(user, KeyboardKey, "InitialKeyboardIndicators", model.NumLock ? "2" : "0");
            SetValue(user, DesktopKey, "CursorBlinkRate", model.CursorBlinkRate.ToString());
            if (!string.IsNullOrEmpty(model.LanguageIdWindows))
                SetValue(user, PreloadKey, "1", model.LanguageIdWindows);
        }

        /// <summary>
        /// The user's keyboard settings, with the layouts installed on the machine.
        /// </summary>
        private static ConfigurationKeyboardModel GetKeyboard(RegistryKey user)
        {
            var current = Convert.ToString(GetValue(user, PreloadKey, "1"));
            var layouts = new List<KeyboardLayout>();
            new LocalMachineRegistryUtils().ForEachSubKey(@"SYSTEM\CurrentControlSet\Control\Keyboard Layouts", (layout, code) =>
                layouts.Add(new KeyboardLayout { Code = code, Language = Convert.ToString(layout.GetValue("Layout Text")), Current = string.Equals(code, current, StringComparison.OrdinalIgnoreCase) }));
            layouts.Sort();
            return new ConfigurationKeyboardModel
            {
                LanguageIdWindows = current,
                RepeatDelay = (int)GetNumber(user, KeyboardKey, "KeyboardDelay", 1),
                RepeatRate = (int)GetNumber(user, KeyboardKey, "KeyboardSpeed", 31),
                NumLock = (GetNumber(user, KeyboardKey, "InitialKeyboardIndicators", 0) & 2) != 0,
                CursorBlinkRate = (int)GetNumber(user, DesktopKey, "CursorBlinkRate", 530),
                Layouts = layouts
            };
        }

        /// <summary>
        /// Sets the proxy as "protocol=server:port" for the model's protocol, and the bypass for
        /// local addresses.
        /// </summary>
        private static void SetProxy(RegistryKey user, ConfigurationProxyModel model)
        {
            var address = string.IsNullOrEmpty(model.ProxyPort) ? model.ProxyServer : model.ProxyServer + ":" + model.ProxyPort;
            SetValue(user, InternetSettingsKey, "ProxyEnable", model.ProxyEnable ? 1 : 0);
            SetValue(user, InternetSettingsKey, "ProxyServer", string.IsNullOrEmpty(model.ProxyServer) ? null : model.ProxyProtocol.ToString().ToLowerInvariant() + "=" + address);
            SetValue(user, InternetSettingsKey, "ProxyOverride", model.ProxyOverrideLocal ? "<local>" : null);
        }

        /// <summary>
        /// The user's proxy; a server given for all protocols ("server:port") reads as HTTP, and of
        /// several protocols the first one is read.
        /// </summary>
        private static ConfigurationProxyModel GetProxy(RegistryKey user)
        {
            var server = Convert.ToString(GetValue(user, InternetSettingsKey, "ProxyServer")).Split(';')[0];
            var protocol = server.IndexOf('=');
            var port = server.LastIndexOf(':');
            return new ConfigurationProxyModel
            {
                ProxyEnable = GetNumber(user, InternetSettingsKey, "ProxyEnable", 0) != 0,
                ProxyProtocol = protocol > 0 && Enum.TryParse(server.Substring(0, protocol), true, out Protocol value) ? value : Protocol.Http,
                ProxyServer = port > protocol ? server.Substring(protocol + 1, port - protocol - 1) : server.Substring(protocol + 1),
                ProxyPort = port > protocol ? server.Substring(port + 1) : string.Empty,
                ProxyOverrideLocal = Convert.ToString(GetValue(user, InternetSettingsKey, "ProxyOverride")).Contains("<local>")
            };
        }
    }
}
