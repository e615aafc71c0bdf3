/*
 * Applies a requested display mode (resolution, colour depth, refresh rate and the arrangement of
 * a second screen) and lists the modes the video controller offers. ConfigurationDisplay takes a
 * single-mode command, switches the mode through the display-settings helper and SetExtendMode,
 * and accepts the result if the helper reports success or the mode appears in the list. An
 * accepted mode is then written into several HKLM registry areas: the GraphicsDrivers
 * configuration and connectivity entries, the UnitedVideo hardware-profile keys and the Control
 * Panel video settings. GetDisplayModesAvailableWithSecondScreenWin7 builds the mode list from WMI
 * and rebuilds the current mode's arrangement from the same registry values, including the
 * Timestamp ordering that ConfigExtendModeRegistry writes. Failures come back as ModelError
 * results rather than exceptions.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using Miletia.Common.Agent;
using Miletia.Common.Commands.DeviceConfiguration;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.DeviceConfiguration;
using Miletia.Common.Utils;
using Miletia.Adapter.Windows.DeviceConfiguration.Utils;

namespace Miletia.Adapter.Windows.DeviceConfiguration
{
    /// <summary>
    /// Daemon Window 8 del device configuration service model
    /// </summary>
    [Guid("A66D711F-7AAB-49D6-874D-6BD1B834D8F2")]
    [CompatiblePlatforms(new[] { PlatformID.Win32NT, PlatformID.Win32S, PlatformID.Win32Windows }, "6.2.9200")] // Windows 8
    public class DeviceConfigurationWindows8Adapter : DeviceConfigurationAdapter
    {
        // Instance helper whose ChangeDisplayMode call sets the Success flag that
        // ConfigurationDisplay reads. The WMI queries and other registry helpers are called as
        // static members of DisplaySettings instead.
        private IDisplaySettings displaySettings = new DisplaySettings();

        // Only hands the executor to the base adapter; this class keeps no other constructor
        // state.
        public DeviceConfigurationWindows8Adapter(IExecutor agentService)
            : base(agentService)
        {
        }

        /// <summary>
        /// Miletia.Common.Commands.DeviceConfiguration.ConfigurationDisplayCommand implementation for Windows 8
        /// </summary>
        /// <param name="command">the command</param>
        /// <returns>The model after the command was executed</returns>
        protected override IModel ConfigurationDisplay(ConfigurationDisplayCommand command)
        {
            // Every path below assigns result. The method returns the applied DisplayMode, the
            // list of available modes, or a ModelError.
            IModel result = null;
            Logger.GetLogger(this).Debug("Change display WES 8 mode");
            try
            {
                
                // result is seeded with the command's model so the null test below can be made on
                // it.
                result = command.Model;

                // Only a model with exactly one element counts as a change request. A null model,
                // or one with a different count (two modes, for example), goes to the else branch
                // and gets the current list of available modes.
                if (result != null && command.Model.Count == 1)
                {
                    // The single element must be a DisplayMode. Any other type throws here, and
                    // the outer catch turns that into a ModelError.
                    DisplayMode displayMode = ((DisplayMode)command.Model[0]);

                    result = displayMode;

                    // The mode change runs before SetExtendMode, and Success is read only after
                    // both have run.
                    displaySettings.ChangeDisplayMode(displayMode);

                    SetExtendMode(displayMode);

                    // Fallback acceptance: when the helper reports failure, the mode is still
                    // treated as applied if it equals, by DisplayMode.Equals, one of the listed
                    // modes.
                    bool dpIsSupported = false;
                    if (displaySettings.Success == false)
                    {
                        // The "as" cast gives null when the listing returns a ModelError (no
                        // controller found by WMI). In that case dpIsSupported stays false and the
                        // error branch is taken.
                        ConfigurationDisplayModel displayModesAvailable = GetDisplayModesAvailableWithSecondScreenWin7() as ConfigurationDisplayModel;
                        if (displayModesAvailable != null)
                        {
                            foreach (DisplayMode dp in displayModesAvailable)
                            {
                                if (dp.Equals(displayMode))
                                {
                                    dpIsSupported = true;
                                    break;
                                }
                            }
                        }
                    }

                    // Registry writes happen only for an accepted mode. A rejected mode leaves the
                    // registry untouched.
                    if (displaySettings.Success || dpIsSupported)
                    {
                        // The inner try stops at the first failing writer and skips the rest, and
                        // Current is not set. A failure here is only logged as a warning, and
                        // result remains the DisplayMode rather than becoming an error.
                        try
                        {
                            // Writes the surface, active size and sync frequency into every
                            // GraphicsDrivers configuration entry.
                            ConfigDisplayRegistry(displayMode);
                            Logger.GetLogger().Debug("ConfigDisplayRegistry");
                            // Called without a video card GUID, so every adapter key under the
                            // UnitedVideo tree gets the default settings and attach offsets.
                            ConfigDisplayRegistry2(displayMode);
                            Logger.GetLogger().Debug("ConfigDisplayRegistry2");
                            // Sets the colour-depth flag in the Control Panel video settings tree.
                            ConfigDisplayRegistry3(displayMode);
                            Logger.GetLogger().Debug("ConfigDisplayRegistry3");
                            DisplaySettings.ConfigurationDisplayRegistry(displayMode);
                            Logger.GetLogger().Debug("ConfigurationDisplayRegistry");

                            // Runs last because it picks the newest configuration entry by
                            // Timestamp and then gives the chosen entry a Timestamp above all
                            // others.
                            ConfigExtendModeRegistry(displayMode);
                            Logger.GetLogger().Debug("ConfigExtendModeRegistry");

                            ((DisplayMode)result).Current = true;
                        }
                        catch (Exception exc)
                        {
                            Logger.GetLogger(this).Warn("Can't write display configuration in registry", exc);
                        }
                    }
                    else
                    {
                        // For Width 1920, Height 1080, BitColor 32 and Frequency 60 the label is
                        // "1920x1080 32 bits 60 Hz". It is used both in the message text and as
                        // the only message parameter.
                        string frequencyLabel = string.Format("{0}x{1} {2} bits {3} Hz", displayMode.Width, displayMode.Height, displayMode.BitColor, displayMode.Frequency);
                        ModelError errorModel = new ModelError();
                        errorModel.Message = string.Format("Error while changing display resolution, the resolution '{0}' may not be supported.", frequencyLabel);
                        // The message number is passed on unchanged.
                        errorModel.MessageNumber = 0x40300C;
                        errorModel.MessageParams = new string[] { frequencyLabel };
                        result = errorModel;
                    }
                }
                else
                {
                    //else we get the lastest display configuration
                    result = GetDisplayModesAvailableWithSecondScreenWin7();
                }
            }
            catch (Exception exc)
            {
                // Catches anything thrown outside the inner registry block, including failures of
                // the mode change and of the mode listing. The resulting ModelError has no
                // MessageNumber.
                Logger.GetLogger(this).Error(exc);
                result = new ModelError()
                {
                    Message = "Error during config display Wes 7"
                };
            }

            return result;
        }

        /// <summary>
        /// change extend mode model
        /// </summary>
        /// <param name="displayMode"></param>
        private void ConfigExtendModeRegistry(DisplayMode displayMode)
        {
            // Max_timestamp tracks the highest Timestamp across all configuration entries.
            // timestamp tracks the highest among entries whose SetId contains "+", and that entry
            // becomes the one to rewrite.
            long Max_timestamp = 0;
            long timestamp = 0;
            RegistryKey configurationKey;
            String keyName = "";
            String vName = "";

            configurationKey = Registry.LocalMachine.OpenSubKey(
                 @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers\Configuration");

            if (configurationKey != null)
            {
                // Every configuration entry is expected to have SetId and Timestamp values, and
                // the Timestamp text is parsed with long.Parse. Example: entries with Timestamps
                // 100 ("+" in SetId), 250 (no "+") and 180 ("+") select the 180 entry, set
                // Max_timestamp to 250 and later write 251.
                foreach (string subkeyName in configurationKey.GetSubKeyNames())
                {
                    RegistryKey configuration = configurationKey.OpenSubKey(subkeyName);
                    if (configuration != null)
                    {
                        if (configuration.GetValue("SetId").ToString().Contains("+"))
                            if (long.Parse(configuration.GetValue("Timestamp").ToString()) > timestamp)
                            {
                                vName = configuration.GetValue("SetId").ToString();
                                // RegistryKey.ToString gives the full key name. Removing the
                                // HKEY_LOCAL_MACHINE prefix leaves a path that can be reopened
                                // from Registry.LocalMachine with write access.
                                keyName = configuration.ToString().Replace(@"HKEY_LOCAL_MACHINE\", "");
                                timestamp = long.Parse(configuration.GetValue("Timestamp").ToString());
                            }

                        if (long.Parse(configuration.GetValue("Timestamp").ToString()) > Max_timestamp)
                        {
                            Max_timestamp = long.Parse(configuration.GetValue("Timestamp").ToString());

                        }
                    }
                }

                Logger.GetLogger().Debug("idName : " + vName);
                Logger.GetLogger().Debug("keyName : " + keyName);


                // Connectivity entries are matched to the chosen configuration by comparing their
                // SetId with vName after every '+' in vName is replaced by '^'.
                RegistryKey connectivityKey = Registry.LocalMachine.OpenSubKey(
                 @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers\Connectivity");

                // With no "+" entry keyName stays empty and nothing is opened for writing.
                configurationKey = keyName.Length > 0 ? Registry.LocalMachine.OpenSubKey(keyName, true) : null;

                if (configurationKey != null && connectivityKey != null)
                {
                    string tempKeyName = string.Empty;
                    // Every connectivity entry is checked, so if several match, the last one
                    // enumerated is used.
                    foreach (string subkeyName in connectivityKey.GetSubKeyNames())
                    {
                        RegistryKey connectivityEntry = connectivityKey.OpenSubKey(subkeyName);

                        if (connectivityEntry != null)
                        {
                            if (connectivityEntry.GetValue("SetId").ToString() == vName.Replace('+', '^'))
                            {
                                tempKeyName = connectivityEntry.ToString().Replace(@"HKEY_LOCAL_MACHINE\", "");
                            }
                        }
                    }

                    // When nothing matched, tempKeyName is empty and nothing is opened.
                    connectivityKey = tempKeyName.Length > 0 ? Registry.LocalMachine.OpenSubKey(tempKeyName, true) : null;

                    Logger.GetLogger().Debug("tempKeyName : " + tempKeyName);


                    if (connectivityKey != null)
                    {
                        // Each directional case copies the connectivity entry's "eXtend" value
                        // into "Recent", sets the configuration Timestamp to Max_timestamp + 1 so
                        // it becomes the newest, and places subkey "01" relative to the origin.
                        // For example, Down with Height 1080 writes Position.cx 0 and Position.cy
                        // -1080. An ExtendType with no case here writes nothing.
                        switch (displayMode.ExtendType)
                        {
                            case ExtendAction.Down:

                                Logger.GetLogger().Debug("eXtend key value : " + connectivityKey.GetValue("eXtend")?.ToString());

                                connectivityKey.SetValue("Recent", connectivityKey.GetValue("eXtend"), RegistryValueKind.String);
                                configurationKey.SetValue("Timestamp", (Max_timestamp + 1), RegistryValueKind.QWord);
                                // Only subkey "01" of the chosen configuration is repositioned,
                                // and it is expected to exist.
                                configurationKey.OpenSubKey("01", true).SetValue("Position.cx", 0, RegistryValueKind.DWord);
                                configurationKey.OpenSubKey("01", true).SetValue("Position.cy", -displayMode.Height, RegistryValueKind.DWord);
                                Logger.GetLogger().Debug("Position.cx = 0" );
                                Logger.GetLogger().Debug("Position.cy = " + -displayMode.Height);
                                
                                break;

                            case ExtendAction.Up:

                                Logger.GetLogger().Debug("eXtend key value : " + connectivityKey.GetValue("eXtend")?.ToString());
                                connectivityKey.SetValue("Recent", connectivityKey.GetValue("eXtend").ToString(), RegistryValueKind.String);
                                configurationKey.SetValue("Timestamp", (Max_timestamp + 1).ToString(), RegistryValueKind.QWord);
                                configurationKey.OpenSubKey("01", true).SetValue("Position.cx", 0, RegistryValueKind.DWord);
                                configurationKey.OpenSubKey("01", true).SetValue("Position.cy", displayMode.Height, RegistryValueKind.DWord);
                                Logger.GetLogger().Debug("Position.cx = 0" );
                                Logger.GetLogger().Debug("Position.cy = " + displayMode.Height);
                                
                                break;

                            // For Clone, the configuration to promote is not the "+" entry but the
                            // one whose SetId equals the connectivity entry's "Clone" value.
                            case ExtendAction.Clone:

                                connectivityKey.SetValue("Recent", connectivityKey.GetValue("Clone"), RegistryValueKind.String);

                                // The parent key is reopened read-only, only to search its entries
                                // again.
                                configurationKey = Registry.LocalMachine.OpenSubKey(
                                @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers\Configuration");

                                if (configurationKey != null)
                                {
                                    foreach (string subkeyName in configurationKey.GetSubKeyNames())
                                    {
                                        RegistryKey configuration = configurationKey.OpenSubKey(subkeyName);
                                        // If several entries match, the last one wins. If none
                                        // match, keyName still holds the "+" entry found earlier,
                                        // so that entry receives the new Timestamp.
                                        if (configuration != null && configuration.GetValue("SetId").ToString() == connectivityKey.GetValue("Clone").ToString())
                                        {
                                            keyName = configuration.ToString().Replace(@"HKEY_LOCAL_MACHINE\", "");
                                        }
                                    }
                                }

                                configurationKey = Registry.LocalMachine.OpenSubKey(keyName, true);
                                if (configurationKey != null)
                                {
                                    // Clone changes only the Timestamp, and no positions are
                                    // written.
                                    configurationKey.SetValue("Timestamp", (Max_timestamp + 1), RegistryValueKind.QWord);
                                }

                                break;

                            case ExtendAction.Right:

                                Logger.GetLogger().Debug("eXtend key value : " + connectivityKey.GetValue("eXtend")?.ToString());
                                connectivityKey.SetValue("Recent", connectivityKey.GetValue("eXtend"), RegistryValueKind.String);
                                configurationKey.SetValue("Timestamp", (Max_timestamp + 1), RegistryValueKind.QWord);
                                // Right with Width 1920 writes Position.cx 1920 and Position.cy 0.
                                // Left below writes -1920.
                                configurationKey.OpenSubKey("01", true).SetValue("Position.cx", displayMode.Width, RegistryValueKind.DWord);
                                configurationKey.OpenSubKey("01", true).SetValue("Position.cy", 0, RegistryValueKind.DWord);
                                Logger.GetLogger().Debug("Position.cx = " + displayMode.Width);
                                Logger.GetLogger().Debug("Position.cy = 0" );
                                
                                break;

                            case ExtendAction.Left:

                                Logger.GetLogger().Debug("eXtend key value : " + connectivityKey.GetValue("eXtend")?.ToString());
                                connectivityKey.SetValue("Recent", connectivityKey.GetValue("eXtend"), RegistryValueKind.String);
                                configurationKey.SetValue("Timestamp", (Max_timestamp + 1), RegistryValueKind.QWord);
                                configurationKey.OpenSubKey("01", true).SetValue("Position.cx", -displayMode.Width, RegistryValueKind.DWord);
                                configurationKey.OpenSubKey("01", true).SetValue("Position.cy", 0, RegistryValueKind.DWord);
                                Logger.GetLogger().Debug("Position.cx = " + -displayMode.Width);
                                Logger.GetLogger().Debug("Position.cy = 0" );

                                break;

                            // Internal follows the same steps as Clone but uses the connectivity
                            // entry's "Internal" value to find the configuration to promote.
                            case ExtendAction.Internal:

                                connectivityKey.SetValue("Recent", connectivityKey.GetValue("Internal"), RegistryValueKind.String);

                                configurationKey = Registry.LocalMachine.OpenSubKey(
                                @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers\Configuration");

                                if(configurationKey != null)
                                {
                                    foreach (string subkeyName in configurationKey.GetSubKeyNames())
                                    {
                                        RegistryKey configuration = configurationKey.OpenSubKey(subkeyName);
                                        if (configuration != null && configuration.GetValue("SetId").ToString() == connectivityKey.GetValue("Internal").ToString())
                                        {
                                            keyName = configuration.ToString().Replace(@"HKEY_LOCAL_MACHINE\", "");
                                        }
                                    }
                                }


                                // When no entry matched the "Internal" value, the path of the "+"
                                // entry from the first pass is reopened instead.
                                configurationKey = Registry.LocalMachine.OpenSubKey(keyName, true);
                                if (configurationKey != null)
                                {
                                    configurationKey.SetValue("Timestamp", (Max_timestamp + 1), RegistryValueKind.QWord);
                                }

                                break;
                        }

                    }
                }

            }
        }

        /// <summary>
        /// Spec WES7 display models
        /// </summary>
        /// <returns>The model after the command was executed</returns>
        public IModel GetDisplayModesAvailableWithSecondScreenWin7()
        {
            // The result starts as an empty mode list. It is replaced by a ModelError only when
            // WMI returns no matching controller.
            IModel result = new ConfigurationDisplayModel();

            // Each returned dictionary maps the requested property names to their values as
            // strings, one dictionary per controller that matches the where clause.
            List<Dictionary<string, string>> listOfWmiObjectAvailable = DisplaySettings.GetWmiObject("CurrentHorizontalResolution, CurrentVerticalResolution, CurrentBitsPerPixel, CurrentRefreshRate", "CIM_VideoController", "where Availability = 3");
            Logger.GetLogger(this).Debug("LOG DISPLAY DEVICE : COUNT WMI " + listOfWmiObjectAvailable.Count);
            
            
            if (listOfWmiObjectAvailable.Count > 0)
            {
                // Only the first matching controller describes the current mode; any further
                // controllers are ignored.
                Dictionary<string, string> videoController = listOfWmiObjectAvailable[0];
                DisplayMode current = new DisplayMode()
                {
                    Width = Convert.ToInt32(videoController["CurrentHorizontalResolution"]),
                    Height = Convert.ToInt32(videoController["CurrentVerticalResolution"]),
                    Frequency = Convert.ToInt32(videoController["CurrentRefreshRate"]),
                    BitColor = Convert.ToInt16(videoController["CurrentBitsPerPixel"])
                };


                // The empty filter asks for every resolution entry, and each one becomes a
                // candidate mode.
                List<Dictionary<string, string>> displayModeList = DisplaySettings.GetWmiObject("HorizontalResolution, VerticalResolution, NumberOfColors, RefreshRate", "CIM_VideoControllerResolution", "");

                // The id is incremented only for accepted modes, so ids run consecutively from 0
                // in WMI enumeration order.
                int id = 0;
                
                foreach (Dictionary<string, string> displayMode in displayModeList)
                {
                    int width = Convert.ToInt32(displayMode["HorizontalResolution"]);
                    int height = Convert.ToInt32(displayMode["VerticalResolution"]);
                    int frequency = Convert.ToInt32(displayMode["RefreshRate"]);

                    long numberOfColors = Convert.ToInt64(displayMode["NumberOfColors"]);

                    // Modes shorter than 600 pixels are dropped entirely. 800x600 is kept, while
                    // 1024x576 is not.
                    if (height >= 600)
                    {
                        // Counts how many times the colour count can be halved before reaching 1,
                        // which is the whole-number base-2 logarithm. 256 gives 8, 65536 gives 16,
                        // and 4294967296 gives 32. A count of 0 or 1 gives 0.
                        short bitColor = 0;
                        while (numberOfColors > 1)
                        {
                            bitColor++;
                            numberOfColors = numberOfColors / 2;
                        }

                        DisplayMode dp = new DisplayMode()
                        {
                            Id = id++,
                            Width = width,
                            Height = height,
                            Frequency = frequency,
                            BitColor = bitColor
                        };

                        // Only the mode that equals the controller's current settings gets Current
                        // and an arrangement. Every other mode keeps the DisplayMode default for
                        // ExtendType.
                        if (dp.Equals(current))
                        {
                            dp.Current = true;

                            // Internal is the starting value, and the registry checks below may
                            // replace it.
                            dp.ExtendType = ExtendAction.Internal;

                            int dmPositionX = 0;
                            int dmPositionY = 0;
                            // Reads back the attach offsets that UpdateRegistry2SubKeys writes,
                            // walking the same UnitedVideo tree two levels deep and then each
                            // child key.
                            RegistryKey configKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Hardware Profiles\UnitedVideo\CONTROL\VIDEO");
                            if (configKey != null)
                            {
                                foreach (string configSubKey in configKey.GetSubKeyNames())
                                {
                                    foreach (string configSubSubKeys in configKey.OpenSubKey(configSubKey).GetSubKeyNames())
                                    {

                                        RegistryKey regKey = configKey.OpenSubKey(string.Format("{0}\\{1}", configSubKey, configSubSubKeys), true);

                                        if (regKey != null)
                                        {
                                            foreach (string subkeyName in regKey.GetSubKeyNames())
                                            {
                                                RegistryKey subKey = regKey.OpenSubKey(subkeyName, true);
                                                if (subKey != null && subKey.GetValue("Attach.RelativeX") != null && subKey.GetValue("Attach.RelativeY") != null)
                                                {
                                                    // Subkeys lacking these values are skipped. The last
                                                    // subkey enumerated with a non-zero offset sets the
                                                    // position.
                                                    if ((subKey.GetValue("Attach.RelativeX").ToString() != "0") || (subKey.GetValue("Attach.RelativeY").ToString() != "0"))
                                                    {
                                                        // The offsets are expected to be stored as DWORD
                                                        // values, which read back as Int32.
                                                        dmPositionX = (Int32)subKey.GetValue("Attach.RelativeX");
                                                        dmPositionY = (Int32)subKey.GetValue("Attach.RelativeY");
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            Logger.GetLogger().Debug("dmPositionX " + dmPositionX.ToString());
                            Logger.GetLogger().Debug("dmPositionY " + dmPositionY.ToString());

                            // X of 0 with a non-zero Y means a vertical placement: -1080 gives
                            // Down and 1080 gives Up. The same applies for X with Y of 0: -1920
                            // gives Left and 1920 gives Right. Both zero, or both non-zero, leaves
                            // Internal. The signs match what UpdateRegistry2SubKeys writes for
                            // each direction.
                            if (dmPositionX == 0 && dmPositionY != 0)
                            {
                                // Down
                                if (dmPositionY < 0 || dmPositionY > 20000)
                                    dp.ExtendType = ExtendAction.Down;
                                // Up
                                else
                                    dp.ExtendType = ExtendAction.Up;
                            }
                            else if (dmPositionX != 0 && dmPositionY == 0)
                            {
                                // Left
                                if (dmPositionX < 0 || dmPositionX > 20000)
                                    dp.ExtendType = ExtendAction.Left;
                                // Right
                                else
                                    dp.ExtendType = ExtendAction.Right;
                            }

                            // The newest configuration entry makes the final decision. If its
                            // SetId contains "*", the arrangement is Clone; otherwise the
                            // offset-based direction stands.
                            long Max_timestamp = 0;
                            ExtendAction extAction = dp.ExtendType;
                            RegistryKey configurationKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers\Configuration");
                            if (configurationKey != null)
                            {
                                foreach (string subkeyName in configurationKey.GetSubKeyNames())
                                {
                                    RegistryKey regKey = configurationKey.OpenSubKey(subkeyName);
                                    if (regKey != null)
                                    {
                                        // extAction is reset whenever a newer Timestamp appears,
                                        // so only the entry with the highest Timestamp counts.
                                        // Entries at 100 (no "*") and 300 ("*") give Clone.
                                        if (long.Parse(regKey.GetValue("Timestamp").ToString()) > Max_timestamp)
                                        {
                                            Max_timestamp = long.Parse(regKey.GetValue("Timestamp").ToString());

                                            if (regKey.GetValue("SetId").ToString().Contains("*"))
                                                extAction = ExtendAction.Clone;
                                            else
                                                extAction = dp.ExtendType;
                                        }
                                    }
                                }
                            }
                            dp.ExtendType = extAction;
                        }

                        ((ConfigurationDisplayModel)result).Add(dp);
                    }
                }
            }
            else
            {
                // The message number is passed on unchanged.
                result = new ModelError()
                {
                    MessageNumber = 0x402001,
                    Message = "Error during getting resolution"
                };
            }

            return result;
        }

        /// <summary>
        /// Change the model for  a possible extend mode
        /// </summary>
        /// <param name="displayMode">The display mode to set</param>
        private void SetExtendMode(DisplayMode displayMode)
        {
            // Only targetDevmode is used after the query. The primary mode and the two device
            // names are filled but not read here.
            DEVMODE targetDevmode = new DEVMODE();
            DEVMODE primaryDevmode = new DEVMODE();
            
            string primaryDeviceName = "";
            string secondaryDeviceName = "";
            
            DisplaySettings.GetDisplayInfo(out primaryDevmode, out targetDevmode, out primaryDeviceName, out secondaryDeviceName);
            // The first SetDisplayConfig call passes no path or mode arrays, only the flags shown,
            // and it always runs before setExtendType.
            User_32.SetDisplayConfig(0, IntPtr.Zero, 0, IntPtr.Zero, 0x84);
            DisplaySettings.setExtendType(displayMode, targetDevmode);

            // Only Clone and Internal get a further SetDisplayConfig call with their own flags.
            // The directional arrangements rely on setExtendType alone.
            if (displayMode.ExtendType == ExtendAction.Clone)
            {
                User_32.SetDisplayConfig(0, IntPtr.Zero, 0, IntPtr.Zero, 0x82);
            }

            if (displayMode.ExtendType == ExtendAction.Internal)
            {
                User_32.SetDisplayConfig(0, IntPtr.Zero, 0, IntPtr.Zero, 0x81);
            }
        }

        /// <summary>
        /// Chamge WES 7 3d display registry
        /// </summary>
        /// <param name="displayMode"></param>
        private void ConfigDisplayRegistry3(DisplayMode displayMode)
        {
            RegistryKey configurationKey;
            // Walks the Control Panel video settings exactly five levels deep. Keys are opened
            // writable only at the fifth, leaf level.
            configurationKey = Registry.LocalMachine.OpenSubKey(
                 "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Control Panel\\Settings\\Video");

            if (configurationKey != null)
            {
                foreach (string subkeyName in configurationKey.GetSubKeyNames())
                {
                    RegistryKey configSubKey1 = configurationKey.OpenSubKey(subkeyName);

                    if (configSubKey1 != null)
                    {
                        foreach (string subSubKeyName in configSubKey1.GetSubKeyNames())
                        {
                            RegistryKey configSubKey2 = configSubKey1.OpenSubKey(subSubKeyName);

                            if (configSubKey2 != null)
                            {
                                foreach (string subSubSubKeyName in configSubKey2.GetSubKeyNames())
                                {
                                    RegistryKey configSubKey3 = configSubKey2.OpenSubKey(subSubSubKeyName);
                                    if (configSubKey3 != null)
                                    {
                                        foreach (string subSubSubSubKeyName in configSubKey3.GetSubKeyNames())
                                        {
                                            RegistryKey configSubKey4 = configSubKey3.OpenSubKey(subSubSubSubKeyName);
                                            if (configSubKey4 != null)
                                            {
                                                foreach (string leafKeyName in configSubKey4.GetSubKeyNames())
                                                {
                                                    RegistryKey subKey = configSubKey4.OpenSubKey(leafKeyName, true);
                                                    if (subKey != null)
                                                    {
                                                        // Sets the flag for the requested depth and removes
                                                        // the other two. DeleteValue with false does not
                                                        // throw when a value is absent. For 16, "16 bpp"
                                                        // becomes 1 and the 8 and 32 flags are removed. Any
                                                        // other depth, such as 24, leaves the leaf
                                                        // unchanged.
                                                        switch (displayMode.BitColor)
                                                        {
                                                            // 8 bits
                                                            case 8:
                                                                subKey.SetValue("8 bpp", 1, RegistryValueKind.DWord);
                                                                subKey.DeleteValue("16 bpp", false);
                                                                subKey.DeleteValue("32 bpp", false);
                                                                break;
                                                            // 16 bits
                                                            case 16:
                                                                subKey.SetValue("16 bpp", 1, RegistryValueKind.DWord);
                                                                subKey.DeleteValue("8 bpp", false);
                                                                subKey.DeleteValue("32 bpp", false);
                                                                break;
                                                            // 32 bits
                                                            case 32:
                                                                subKey.SetValue("32 bpp", 1, RegistryValueKind.DWord);
                                                                subKey.DeleteValue("16 bpp", false);
                                                                subKey.DeleteValue("8 bpp", false);
                                                                break;
                                                            default:
                                                                break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        // With no GUID, every adapter key under VIDEO is updated. With a GUID, only the key with
        // that name is updated and the method returns right after it. If no key has that name,
        // nothing is written.
        private void ConfigDisplayRegistry2(DisplayMode displayMode, string videoCardGuid = null)
        {
            RegistryKey configurationKey = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Hardware Profiles\UnitedVideo\CONTROL\VIDEO");

            if (configurationKey != null)
            {
                foreach (string subkeyName in configurationKey.GetSubKeyNames())
                {
                    if (videoCardGuid != null && subkeyName == videoCardGuid)
                    {
                        UpdateRegistry2SubKeys(displayMode, configurationKey, subkeyName);
                        return;
                    }
                    else if (videoCardGuid == null)
                    {
                        UpdateRegistry2SubKeys(displayMode, configurationKey, subkeyName);
                    }
                }
            }
        }

        // Updates each second-level key of the given adapter, plus every direct child of those
        // keys, with the same default resolution, depth and refresh values.
        private void UpdateRegistry2SubKeys(DisplayMode displayMode, RegistryKey configurationKey, string subKeyName)
        {
            // This read-only open is used only to list the child names. Each child is then
            // reopened with write access.
            foreach (string configSubSubkeys in configurationKey.OpenSubKey(subKeyName).GetSubKeyNames())
            {
                RegistryKey regKey = configurationKey.OpenSubKey(string.Format("{0}\\{1}", subKeyName, configSubSubkeys), true);
                Logger.GetLogger().Debug("UpdateRegistry2Subkeys WES 8 enter");
                Logger.GetLogger().Debug("if subkey != null : subkey" + regKey );

                if (regKey != null)
                {
                    // BitColor is a short here and is stored as a DWORD.
                    regKey.SetValue("DefaultSettings.BitsPerPel", displayMode.BitColor, RegistryValueKind.DWord);
                    regKey.SetValue("DefaultSettings.VRefresh", displayMode.Frequency, RegistryValueKind.DWord);
                    regKey.SetValue("DefaultSettings.XResolution", displayMode.Width, RegistryValueKind.DWord);
                    regKey.SetValue("DefaultSettings.YResolution", displayMode.Height, RegistryValueKind.DWord);

                    // if main screen we don't add the extend param
                    if(configSubSubkeys != "0000")
                    {
                        // Offsets are relative to the origin. Left with Width 1280 writes
                        // RelativeX -1280 and RelativeY 0. Clone has no case, so any earlier
                        // offsets stay as they were.
                        switch (displayMode.ExtendType)
                        {
                            case ExtendAction.Down:
                                regKey.SetValue("Attach.RelativeX", 0, RegistryValueKind.DWord);
                                regKey.SetValue("Attach.RelativeY", -displayMode.Height, RegistryValueKind.DWord);
                                break;

                            case ExtendAction.Up:
                                regKey.SetValue("Attach.RelativeX", 0, RegistryValueKind.DWord);
                                regKey.SetValue("Attach.RelativeY", displayMode.Height, RegistryValueKind.DWord);
                                break;

                            case ExtendAction.Right:
                                regKey.SetValue("Attach.RelativeX", displayMode.Width, RegistryValueKind.DWord);
                                regKey.SetValue("Attach.RelativeY", 0, RegistryValueKind.DWord);
                                break;

                            case ExtendAction.Left:
                                regKey.SetValue("Attach.RelativeX", -displayMode.Width, RegistryValueKind.DWord);
                                regKey.SetValue("Attach.RelativeY", 0, RegistryValueKind.DWord);
                                break;

                            case ExtendAction.Internal:
                                regKey.SetValue("Attach.RelativeX", 0, RegistryValueKind.DWord);
                                regKey.SetValue("Attach.RelativeY", 0, RegistryValueKind.DWord);
                                break;
                        }
                    }
                    // Child keys receive the default settings only, never the attach offsets.
                    foreach (string subSubkeyName in regKey.GetSubKeyNames())
                    {
                        RegistryKey subKey = regKey.OpenSubKey(subSubkeyName, true);

                        if (subKey != null)
                        {
                            subKey.SetValue("DefaultSettings.BitsPerPel", displayMode.BitColor, RegistryValueKind.DWord);
                            subKey.SetValue("DefaultSettings.VRefresh", displayMode.Frequency, RegistryValueKind.DWord);
                            subKey.SetValue("DefaultSettings.XResolution", displayMode.Width, RegistryValueKind.DWord);
                            subKey.SetValue("DefaultSettings.YResolution", displayMode.Height, RegistryValueKind.DWord);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Change display WES 7 registry
        /// </summary>
        /// <param name="displayMode">The display mode to set</param>
        private void ConfigDisplayRegistry(DisplayMode displayMode)
        {

            // Writes the requested size into every configuration entry and each of its subkeys,
            // not just the entry that is currently active.
            RegistryKey configurationKey;
            configurationKey = Registry.LocalMachine.OpenSubKey(
                 @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers\Configuration");

            if (configurationKey != null)
            {
                foreach (string subkeyName in configurationKey.GetSubKeyNames())
                {
                    foreach (string configSubkeyName in configurationKey.OpenSubKey(subkeyName).GetSubKeyNames())
                    {
                        // Subkeys are opened with write access via the combined "entry\child" path
                        // relative to the Configuration key.
                        RegistryKey regKey = configurationKey.OpenSubKey(string.Format("{0}\\{1}", subkeyName, configSubkeyName), true);
                        regKey.SetValue("PrimSurfSize.cx", displayMode.Width, RegistryValueKind.DWord);
                        regKey.SetValue("PrimSurfSize.cy", displayMode.Height, RegistryValueKind.DWord);

                        foreach (string configSubSubKeyName in regKey.GetSubKeyNames())
                        {
                            RegistryKey subKey = regKey.OpenSubKey(configSubSubKeyName, true);
                            subKey.SetValue("ActiveSize.cx", displayMode.Width, RegistryValueKind.DWord);
                            subKey.SetValue("ActiveSize.cy", displayMode.Height, RegistryValueKind.DWord);
                            // The refresh rate is stored as a fraction over 1, so 60 Hz gives
                            // Numerator 60 and Denominator 1.
                            subKey.SetValue("VSyncFreq.Numerator", displayMode.Frequency, RegistryValueKind.DWord);
                            subKey.SetValue("VSyncFreq.Denominator", 1, RegistryValueKind.DWord);
                        }
                    }
                }
            }
        }
    }
}
