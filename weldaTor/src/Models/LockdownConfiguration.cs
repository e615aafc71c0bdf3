/*
 * Turns one lockdown rule into a list of RegistryDetails instructions and does not change the
 * registry itself; the only registry access here is reading the subkey names of HKEY_USERS.
 * GetConfigurations switches on the rule's Key and appends one or more entries. Each entry names
 * an action (create or delete a key, set or delete a value, write binary data, or a named special
 * action) along with the location, value name, data and kind that action needs. Most cases come in
 * Enable/Disable pairs that write the same value with opposite data. GetCurrentUserPath supplies a
 * user hive name for entries rooted at HKEY_USERS, and GetDrivesValues folds a drive-letter list
 * into a bitmask.
 */
using System.Globalization;
using Microsoft.Win32;
using System.Collections.Generic;
using System;

namespace weldaTor.Models
{
    /// <summary>
    /// The class holds no instance state, and its version threshold and helpers are all static.
    /// GetConfigurations therefore needs no instance. For a given rule, its output varies only with
    /// the running OS version (the drag-and-drop cases) and with which user hives are loaded under
    /// HKEY_USERS (the cases that call GetCurrentUserPath).
    /// </summary>
    public class LockdownConfiguration
    {
        /// <summary>
        /// Only the DragAndDropDisable and DragAndDropEnable cases read this threshold.
        /// Version.CompareTo orders by major, then minor, then build and revision. An OS reporting
        /// 10.0 compares greater (10 &gt; 6), and 6.1 compares smaller (1 &lt; 2). A build number
        /// given with 6.2 also passes, because this Version leaves build and revision undefined,
        /// and undefined parts sort below defined ones.
        /// </summary>
        public static readonly Version Win10Ver = new Version(6, 2);

        /// <summary>
        /// Builds a new list on every call. A Key value that matches no case falls through the
        /// switch, which has no default branch, so the result is an empty list rather than null.
        /// key must not be null, because key.Key is read before anything else. Only the drive,
        /// control-panel, app-restriction, site, and home-page cases read Parameters, and each
        /// handles a null or empty string in its own way.
        /// </summary>
        public static List<RegistryDetails> GetConfigurations(LockdownRuleKeyModel key)
        {
            // Entries are appended in the order each case adds them. Where a case deletes a key or
            // value and then writes under the same path, the deletion is always added first.
            List<RegistryDetails> registryDetails = new List<RegistryDetails>();

            // Data such as "00000001" and "00000000" travels as text in KeyValue with KeyType
            // DWord; nothing in this method converts it to a number. Locations come in two forms.
            // The first is a full path that starts with the hive name and has no KeyRoot. The
            // second is a KeyRoot such as Registry.LocalMachine or Registry.Users plus a path
            // relative to it.
            switch (key.Key)
            {
                case LockdownKey.StartMenuEnable:
                    {
                        // StartMenuEnable uses the relative-path form: KeyRoot is LocalMachine and
                        // the path starts at SOFTWARE. It carries no KeyName, KeyValue or KeyType,
                        // because only the existence of this CLSID key is toggled.
                        registryDetails.Add(new RegistryDetails()
                        {
                            Action = RegistryDetailsActions.CreateKey,
                            KeyPath = @"SOFTWARE\Classes\CLSID\{a2a9545d-a0c2-42b4-9708-a0b2badd77c8}",
                            KeyRoot = Registry.LocalMachine
                        });
                        break;
                    }
                // Pairs with StartMenuEnable on the same root and path, with DeleteKey instead of
                // CreateKey. Unlike most pairs in this switch, the toggle is whether the key
                // exists, not the data of a DWord value.
                case LockdownKey.StartMenuDisable:
                    {
                        // [HKEY_LOCAL_MACHINE\SOFTWARE\Classes\CLSID\{a2a9545d-a0c2-42b4-9708-a0b2badd77c8}]
                        registryDetails.Add(new RegistryDetails()
                        {
                            Action = RegistryDetailsActions.DeleteKey,
                            KeyPath = @"SOFTWARE\Classes\CLSID\{a2a9545d-a0c2-42b4-9708-a0b2badd77c8}",
                            KeyRoot = Registry.LocalMachine
                        });
                        break;
                    }
                // The AttachProgram pair writes NoStartMenuPinnedList in both the current-user and
                // the local-machine Explorer policy keys, so each side adds two entries. Disable
                // sets both to 1 and Enable sets both to 0, which keeps the two hives in step.
                case LockdownKey.AttachProgramDisable:
                    {
                        // [HKEY_CURRENT_USER \ SoftWare \ Microsoft \ Windows \ CurrentVersion \ Policies \ Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoStartMenuPinnedList", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        // [HKEY_LOCAL_MACHINE \ SoftWare \ Microsoft \ Windows \ CurrentVersion \ Policies \ Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoStartMenuPinnedList", KeyPath = @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Resets the same two values as AttachProgramDisable, both back to 0. If either
                // entry were dropped, one hive would still hold 1 after the other had been
                // cleared.
                case LockdownKey.AttachProgramEnable:
                    {
                        // [HKEY_CURRENT_USER \ SoftWare \ Microsoft \ Windows \ CurrentVersion \ Policies \ Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoStartMenuPinnedList", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        // [HKEY_LOCAL_MACHINE \ SoftWare \ Microsoft \ Windows \ CurrentVersion \ Policies \ Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoStartMenuPinnedList", KeyPath = @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // The LockSession pair writes DisableLockWorkstation in the current-user System
                // policy key, not the Explorer policy key that the Start-menu cases use. Disable
                // writes 1 and Enable writes 0.
                case LockdownKey.LockSessionDisable:
                    {
                        // [HKEY_CURRENT_USER \ SoftWare \ Microsoft \ Windows \ CurrentVersion \ Policies \ System]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "DisableLockWorkstation", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\System", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Counterpart of LockSessionDisable with data 0. Neither side deletes the value,
                // so after either case it exists and holds 0 or 1.
                case LockdownKey.LockSessionEnable:
                    {
                        // [HKEY_CURRENT_USER \ SoftWare \ Microsoft \ Windows \ CurrentVersion \ Policies \ System]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "DisableLockWorkstation", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\System", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // From this pair through the NetworkConnections pair, every case writes one DWord
                // under the current-user Explorer policy key. Every value name starts with "No",
                // every Enable side writes 0, and every Disable side writes 1.
                case LockdownKey.ProgramFrequentlyEnable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoStartMenuMFUprogramsList", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Same KeyName and path as ProgramFrequentlyEnable with data 1. The two sides
                // differ only in KeyValue, so renaming the value means editing both.
                case LockdownKey.ProgramFrequentlyDisable:
                    {
                        // [HKEY_CURRENT_USER \ SoftWare \ Microsoft \ Windows \ CurrentVersion \ Policies \ Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoStartMenuMFUprogramsList", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // HelpMenu pair, NoSMHelp. It has the same shape as the pair above: a new pair of
                // this kind needs only a new KeyName and the 0/1 split between its two sides.
                case LockdownKey.HelpMenuEnable:
                    {
                        // [HKEY_CURRENT_USER \ SoftWare \ Microsoft \ Windows \ CurrentVersion \ Policies \ Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoSMHelp", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Disable side of HelpMenu with data 1; the value stays in place with 0 after
                // HelpMenuEnable rather than being removed.
                case LockdownKey.HelpMenuDisable:
                    {
                        // [HKEY_CURRENT_USER \ SoftWare \ Microsoft \ Windows \ CurrentVersion \ Policies \ Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoSMHelp", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // MyPictures pair, NoSMMyPictures, with Enable 0 and Disable 1 in the current-user
                // Explorer policy key.
                case LockdownKey.MyPicturesEnable:
                    {
                        // [HKEY_CURRENT_USER \ SoftWare \ Microsoft \ Windows \ CurrentVersion \ Policies \ Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoSMMyPictures", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Writes 1 to the same value MyPicturesEnable resets; the two cases must name the
                // same KeyName and path for one to undo the other.
                case LockdownKey.MyPicturesDisable:
                    {
                        // [HKEY_CURRENT_USER \ SoftWare \ Microsoft \ Windows \ CurrentVersion \ Policies \ Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoSMMyPictures", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // MyDocuments pair, NoSMMyDocs, following the same 0-on-Enable, 1-on-Disable rule
                // as its neighbours.
                case LockdownKey.MyDocumentsEnable:
                    {
                        // [HKEY_CURRENT_USER \ SoftWare \ Microsoft \ Windows \ CurrentVersion \ Policies \ Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoSMMyDocs", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Disable side of MyDocuments with data 1 under the same key and name.
                case LockdownKey.MyDocumentsDisable:
                    {
                        // [HKEY_CURRENT_USER \ SoftWare \ Microsoft \ Windows \ CurrentVersion \ Policies \ Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoSMMyDocs", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // MyMusic pair. Its value name begins NoStartMenu rather than NoSM; the names
                // differ between pairs and are written exactly as given.
                case LockdownKey.MyMusicEnable:
                    {
                        // [HKEY_CURRENT_USER \ SoftWare \ Microsoft \ Windows \ CurrentVersion \ Policies \ Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoStartMenuMyMusic", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Disable side of MyMusic with data 1.
                case LockdownKey.MyMusicDisable:
                    {
                        // [HKEY_CURRENT_USER \ SoftWare \ Microsoft \ Windows \ CurrentVersion \ Policies \ Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoStartMenuMyMusic", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // The NoControlPanel flag is separate from the DisallowCpl flag and list handled
                // by the ControlPanelDisallow cases. This pair changes only NoControlPanel and
                // leaves DisallowCpl and its named values as they are.
                case LockdownKey.ControlPanelEnable:
                    {
                        // [HKEY_CURRENT_USER \ SoftWare \ Microsoft \ Windows \ CurrentVersion \ Policies \ Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoControlPanel", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Disable side of ControlPanel with data 1; it neither reads nor clears anything
                // the ControlPanelDisallow cases wrote.
                case LockdownKey.ControlPanelDisable:
                    {
                        // [HKEY_CURRENT_USER \ SoftWare \ Microsoft \ Windows \ CurrentVersion \ Policies \ Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoControlPanel", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // AllPrograms pair, NoStartMenuMorePrograms, with Enable 0 and Disable 1.
                case LockdownKey.AllProgramsEnable:
                    {
                        // [HKEY_CURRENT_USER \ SoftWare \ Microsoft \ Windows \ CurrentVersion \ Policies \ Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoStartMenuMorePrograms", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Disable side of AllPrograms with data 1 under the same key and name.
                case LockdownKey.AllProgramsDisable:
                    {
                        // [HKEY_CURRENT_USER \ SoftWare \ Microsoft \ Windows \ CurrentVersion \ Policies \ Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoStartMenuMorePrograms", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // UserFolder pair, NoUserFolderInStartMenu, in the same current-user Explorer
                // policy key with Enable 0.
                case LockdownKey.UserFolderEnable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoUserFolderInStartMenu", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Disable side of UserFolder with data 1.
                case LockdownKey.UserFolderDisable:
                    {
                        // [HKEY_CURRENT_USER \ SoftWare \ Microsoft \ Windows \ CurrentVersion \ Policies \ Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoUserFolderInStartMenu", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // NetworkConnections pair, NoNetworkConnections. This is the last of the run of
                // plain No* pairs in the Explorer policy key before the MyComputer pair breaks the
                // pattern.
                case LockdownKey.NetworkConnectionsEnable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoNetworkConnections", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Disable side of NetworkConnections with data 1.
                case LockdownKey.NetworkConnectionsDisable:
                    {
                        // [HKEY_CURRENT_USER \ SoftWare \ Microsoft \ Windows \ CurrentVersion \ Policies \ Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoNetworkConnections", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // The MyComputer pair is inverted. Start_ShowMyComputer sits under
                // Explorer\Advanced rather than a policy key, and here Enable writes 1 while
                // Disable writes 0, the reverse of the No* pairs around it.
                case LockdownKey.MyComputerEnable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "Start_ShowMyComputer", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Disable side of MyComputer writes 0. Copying the data pattern from a
                // neighbouring No* pair here would flip the behaviour of both sides.
                case LockdownKey.MyComputerDisable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "Start_ShowMyComputer", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // DefaultPrograms pair, NoSMConfigurePrograms, back to the usual Enable 0 and
                // Disable 1 in the Explorer policy key.
                case LockdownKey.DefaultProgramsEnable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoSMConfigurePrograms", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Disable side of DefaultPrograms with data 1.
                case LockdownKey.DefaultProgramsDisable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoSMConfigurePrograms", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // SearchEnable writes four values in one case, NoSearchCommInStartMenu,
                // NoSearchFilesInStartMenu, NoSearchInternetInStartMenu and
                // NoSearchProgramsInStartMenu, all set to 0. SearchDisable writes the same four
                // set to 1. A fifth value added to only one side would stay at whatever the other
                // side last left it.
                case LockdownKey.SearchEnable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoSearchCommInStartMenu", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoSearchFilesInStartMenu", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoSearchInternetInStartMenu", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoSearchProgramsInStartMenu", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Four entries in the same order and with the same names as SearchEnable, each
                // with data 1.
                case LockdownKey.SearchDisable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoSearchCommInStartMenu", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoSearchFilesInStartMenu", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoSearchInternetInStartMenu", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoSearchProgramsInStartMenu", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // ContextStartAndTaskbar pair, NoTrayContextMenu. Despite the similar case names,
                // it is independent of the RightClickDesktop pair (NoViewContextMenu) and of the
                // browser ContextMenu pair (NoBrowserContextMenu), which write other values in
                // other keys.
                case LockdownKey.ContextStartAndTaskbarEnable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoTrayContextMenu", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Disable side of ContextStartAndTaskbar with data 1.
                case LockdownKey.ContextStartAndTaskbarDisable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoTrayContextMenu", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // The Logoff pair writes StartMenuLogoff. The LogoffLockScreen pair further down
                // writes NoLogoff in the same key, and each pair leaves the other's value alone.
                case LockdownKey.LogoffEnable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "StartMenuLogoff", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Disable side of Logoff with data 1 in StartMenuLogoff.
                case LockdownKey.LogoffDisable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "StartMenuLogoff", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Shutdown pair, NoClose, with Enable 0 and Disable 1 in the Explorer policy key.
                case LockdownKey.ShutdownEnable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoClose", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Disable side of Shutdown with data 1.
                case LockdownKey.ShutdownDisable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoClose", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // ActionCenter pair, HideSCAHealth. Although the name begins with Hide rather than
                // No, Enable still writes 0 and Disable 1.
                case LockdownKey.ActionCenterEnable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "HideSCAHealth", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Disable side of ActionCenter with data 1.
                case LockdownKey.ActionCenterDisable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "HideSCAHealth", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // RightClickDesktop pair, NoViewContextMenu, with Enable 0 and Disable 1.
                case LockdownKey.RightClickDesktopEnable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoViewContextMenu", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Disable side of RightClickDesktop with data 1.
                case LockdownKey.RightClickDesktopDisable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoViewContextMenu", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // The data comes from GetDrivesValues over the semicolon-separated Parameters and
                // is formatted with the invariant culture, so the text does not depend on the
                // thread's culture. For example, "C:;D:" gives 4 + 8 = 12, written as "12", and
                // null or empty Parameters gives "0". This is a plain decimal number, unlike the
                // fixed eight-digit strings used elsewhere.
                case LockdownKey.ShowAllDrivesDisable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoDrives", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = GetDrivesValues(key.Parameters).ToString(CultureInfo.InvariantCulture), KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Writes 0 without reading Parameters. This clears every drive bit in NoDrives at
                // once, not only the letters an earlier ShowAllDrivesDisable listed.
                case LockdownKey.ShowAllDrivesEnable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoDrives", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Computes a bitmask the same way as ShowAllDrivesDisable but stores it in
                // NoViewOnDrive. The two values are set by separate rules and can carry different
                // masks, for example "C:" here and "C:;D:" there.
                case LockdownKey.AllDriveNotAccess:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoViewOnDrive", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = GetDrivesValues(key.Parameters).ToString(CultureInfo.InvariantCulture), KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Writes 0 to NoViewOnDrive regardless of Parameters, which clears the whole mask
                // set by AllDriveNotAccess.
                case LockdownKey.AllDriveAccess:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoViewOnDrive", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // First deletes the user's DisallowCpl subkey through HKEY_USERS and the hive name
                // from GetCurrentUserPath, so names from an earlier rule do not linger beside the
                // new list. The writes below use the HKEY_CURRENT_USER form, so the deletion and
                // the writes reach the same key only when the chosen hive is the current user's.
                // If no hive matches, the null name interpolates as empty and the path starts with
                // a backslash.
                case LockdownKey.ControlPanelDisallow:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\DisallowCpl]
                        registryDetails.Add(new RegistryDetails
                        {
                            Action = RegistryDetailsActions.DeleteKey,
                            KeyPath = $@"{GetCurrentUserPath()}\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\DisallowCpl",
                            KeyRoot = Registry.Users
                        });
                        // The flag goes in after the deletion and before the list entries.
                        // ControlPanelDisallowDisable later resets only this flag and leaves the
                        // names in the subkey.
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "DisallowCpl", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        // With null Parameters the case yields just the deletion and the flag,
                        // that is, the flag set to 1 over an emptied list.
                        if (key.Parameters != null)
                        {
                            // Split keeps empty pieces: "a;;b;" gives "a", "", "b" and "". The
                            // check below drops the empty ones, so only "a" and "b" become values.
                            // Pieces are not trimmed, so " b" with a leading space is written with
                            // the space.
                            var controlPanels = key.Parameters.Split(';');
                            for (int i = 0; i < controlPanels.Length; i++)
                            {
                                if (!string.IsNullOrEmpty(controlPanels[i]))
                                {
                                    // Each listed name serves as both the value name and its
                                    // string data. A name listed twice produces two identical
                                    // entries that target the same value name.
                                    registryDetails.Add(new RegistryDetails
                                    {
                                        Action = RegistryDetailsActions.AddUpdateValue,
                                        KeyName = controlPanels[i],
                                        KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\DisallowCpl",
                                        KeyValue = controlPanels[i],
                                        KeyType = RegistryValueKind.String
                                    });
                                }
                            }
                        }

                        break;
                    }
                // Resets only the DisallowCpl flag to 0. The named string values under the
                // DisallowCpl subkey stay until a later ControlPanelDisallow deletes that subkey
                // and rewrites it.
                case LockdownKey.ControlPanelDisallowDisable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "DisallowCpl", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // The ModifyPassword and TaskManager pairs write to the current-user System policy
                // key, like LockSession, with Enable 0 and Disable 1.
                case LockdownKey.ModifyPasswordEnable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "DisableChangePassword", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\System", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Disable side of ModifyPassword with data 1 in DisableChangePassword.
                case LockdownKey.ModifyPasswordDisable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "DisableChangePassword", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\System", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // TaskManager pair, DisableTaskMgr, in the same System policy key with Enable 0.
                case LockdownKey.TaskManagerEnable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "DisableTaskMgr", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\System", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Disable side of TaskManager with data 1.
                case LockdownKey.TaskManagerDisable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "DisableTaskMgr", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\System", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // The LogoffLockScreen pair writes NoLogoff in the Explorer policy key. The Logoff
                // pair above writes StartMenuLogoff instead, so the two pairs are toggled
                // independently.
                case LockdownKey.LogoffLockScreenEnable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoLogoff", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Disable side of LogoffLockScreen with data 1.
                case LockdownKey.LogoffLockScreenDisable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoLogoff", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // The FastSession pair writes HideFastUserSwitching under HKEY_LOCAL_MACHINE, with
                // the path spelled SOFTWARE in capitals; registry key names are case-insensitive,
                // so this matches the mixed-case spellings elsewhere. Enable writes 0 and Disable
                // 1.
                case LockdownKey.FastSessionEnable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "HideFastUserSwitching", KeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Disable side of FastSession with data 1 in the local-machine System policy key.
                case LockdownKey.FastSessionDisable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "HideFastUserSwitching", KeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // From here on, many pairs write under the current-user Internet Explorer policy
                // keys Restrictions, Control Panel, Main and Toolbars\Restrictions. The plain ones
                // keep Enable 0 and Disable 1; the StatusBar and FullRestrictedMode cases are the
                // exceptions.
                case LockdownKey.InternetOptionsEnable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoBrowserOptions", KeyPath = @"HKEY_CURRENT_USER\Software\Policies\Microsoft\Internet Explorer\Restrictions", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Disable side of InternetOptions with data 1 in NoBrowserOptions.
                case LockdownKey.InternetOptionsDisable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoBrowserOptions", KeyPath = @"HKEY_CURRENT_USER\Software\Policies\Microsoft\Internet Explorer\Restrictions", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // DeleteBrowsingHistory writes under the Control Panel policy key, not
                // Restrictions, though the polarity is the same.
                case LockdownKey.DeleteBrowsingHistoryEnable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "DisableDeleteBrowsingHistory", KeyPath = @"HKEY_CURRENT_USER\Software\Policies\Microsoft\Internet Explorer\Control Panel", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Disable side of DeleteBrowsingHistory with data 1.
                case LockdownKey.DeleteBrowsingHistoryDisable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "DisableDeleteBrowsingHistory", KeyPath = @"HKEY_CURRENT_USER\Software\Policies\Microsoft\Internet Explorer\Control Panel", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Enable writes 0 to AlwaysShowMenus but 1 to both NoNavBar and NoCommandBar, so
                // it is not the all-zero pattern most Enable cases follow. Disable writes the
                // opposite of each, and the three values always change together.
                case LockdownKey.FullRestrictedModeEnable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "AlwaysShowMenus", KeyPath = @"HKEY_CURRENT_USER\Software\Policies\Microsoft\Internet Explorer\Main", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoNavBar", KeyPath = @"HKEY_CURRENT_USER\Software\Policies\Microsoft\Internet Explorer\Toolbars\Restrictions", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoCommandBar", KeyPath = @"HKEY_CURRENT_USER\Software\Policies\Microsoft\Internet Explorer\Toolbars\Restrictions", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Three entries in the same order as FullRestrictedModeEnable, each with the data
                // inverted.
                case LockdownKey.FullRestrictedModeDisable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "AlwaysShowMenus", KeyPath = @"HKEY_CURRENT_USER\Software\Policies\Microsoft\Internet Explorer\Main", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoNavBar", KeyPath = @"HKEY_CURRENT_USER\Software\Policies\Microsoft\Internet Explorer\Toolbars\Restrictions", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoCommandBar", KeyPath = @"HKEY_CURRENT_USER\Software\Policies\Microsoft\Internet Explorer\Toolbars\Restrictions", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // The browser ContextMenu pair writes NoBrowserContextMenu in Restrictions. It is
                // unrelated to the shell's NoViewContextMenu and NoTrayContextMenu values.
                case LockdownKey.ContextMenuEnable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoBrowserContextMenu", KeyPath = @"HKEY_CURRENT_USER\Software\Policies\Microsoft\Internet Explorer\Restrictions", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Disable side of the browser ContextMenu with data 1.
                case LockdownKey.ContextMenuDisable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoBrowserContextMenu", KeyPath = @"HKEY_CURRENT_USER\Software\Policies\Microsoft\Internet Explorer\Restrictions", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // The StatusBar pair is inverted. StatusBarWeb under Main gets 1 on Enable and 0
                // on Disable.
                case LockdownKey.StatusBarEnable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "StatusBarWeb", KeyPath = @"HKEY_CURRENT_USER\Software\Policies\Microsoft\Internet Explorer\Main", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Disable side of StatusBar writes 0, following the inverted pattern of its Enable
                // partner.
                case LockdownKey.StatusBarDisable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "StatusBarWeb", KeyPath = @"HKEY_CURRENT_USER\Software\Policies\Microsoft\Internet Explorer\Main", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Deletes the local-machine Ratings key first, then rebuilds it from scratch with
                // 22 fixed values across five keys. The deletion must come first, or it would
                // remove the values just written. The deletion uses the relative form with KeyRoot
                // LocalMachine while the writes spell the path out in full; "policies" in lower
                // case still matches because registry key names are case-insensitive.
                case LockdownKey.IERestrictionsInit:
                    {
                        registryDetails.Add(new RegistryDetails()
                        {
                            Action = RegistryDetailsActions.DeleteKey,
                            KeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings",
                            KeyRoot = Registry.LocalMachine
                        });

                        // FileName0 gets a fixed file path as string data. Nothing here checks
                        // that the file exists.
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "FileName0", KeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings", KeyValue = @"C:\Windows\system32\icrav03.rat", KeyType = RegistryValueKind.String });
                        // Hint is written as a single space, not an empty string.
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "Hint", KeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings", KeyValue = " ", KeyType = RegistryValueKind.String });
                        // This is the only entry that uses AddUpdateValueBinary. Its 16-byte data
                        // goes in KeyObjectValue, and KeyValue stays unset.
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValueBinary, KeyName = "Key", KeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings", KeyObjectValue = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }, KeyType = RegistryValueKind.Binary });
                        // The .Default subkey gets three DWords. Allow_Unknowns starts at 1 here
                        // and is the one value the IERestrictionsDenyAll pair later overwrites.
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "Allow_Unknowns", KeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings\.Default", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "Enabled", KeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings\.Default", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "PleaseMom", KeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings\.Default", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        // Thirteen DWords with one- or two-letter names, all set to 0, go under a
                        // vocabulary subkey of .Default. The names are written exactly as listed.
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "c", KeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings\.Default\http://www.icra.org/pics/vocabularyv03/", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "oh", KeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings\.Default\http://www.icra.org/pics/vocabularyv03/", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "og", KeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings\.Default\http://www.icra.org/pics/vocabularyv03/", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "of", KeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings\.Default\http://www.icra.org/pics/vocabularyv03/", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "oe", KeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings\.Default\http://www.icra.org/pics/vocabularyv03/", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "od", KeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings\.Default\http://www.icra.org/pics/vocabularyv03/", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "oc", KeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings\.Default\http://www.icra.org/pics/vocabularyv03/", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "ob", KeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings\.Default\http://www.icra.org/pics/vocabularyv03/", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "oa", KeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings\.Default\http://www.icra.org/pics/vocabularyv03/", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "l", KeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings\.Default\http://www.icra.org/pics/vocabularyv03/", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "v", KeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings\.Default\http://www.icra.org/pics/vocabularyv03/", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "s", KeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings\.Default\http://www.icra.org/pics/vocabularyv03/", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "n", KeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings\.Default\http://www.icra.org/pics/vocabularyv03/", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        // NumSys under PICSRules\.Default, together with dwFlags and errLine in
                        // its "0" subkey, completes the rebuild, all set to 0.
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NumSys", KeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings\PICSRules\.Default", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "dwFlags", KeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings\PICSRules\.Default\0", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "errLine", KeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings\PICSRules\.Default\0", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });

                        break;
                    }
                // IERestrictionsDenyAllDisable sets Allow_Unknowns to 1 and queues the IEDenySite
                // special action with Parameters passed through unparsed, which may be null. These
                // two cases write only Allow_Unknowns; the rest of the Ratings tree comes from
                // IERestrictionsInit.
                case LockdownKey.IERestrictionsDenyAllDisable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "Allow_Unknowns", KeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings\.Default", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        // deny all site
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.SpecialAction, KeyName = "IEDenySite", KeyValue = key.Parameters });
                        break;
                    }
                // The counterpart sets Allow_Unknowns to 0 and queues IEAllowSite, again with
                // Parameters unsplit and unchanged.
                case LockdownKey.IERestrictionsDenyAllEnable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "Allow_Unknowns", KeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings\.Default", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        // allow all site
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.SpecialAction, KeyName = "IEAllowSite", KeyValue = key.Parameters });
                        break;
                    }
                // The Close, Favorites, NavButton and Printing pairs each write one DWord in the
                // Restrictions policy key, with Enable 0 and Disable 1.
                case LockdownKey.CloseEnable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoBrowserClose", KeyPath = @"HKEY_CURRENT_USER\Software\Policies\Microsoft\Internet Explorer\Restrictions", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Disable side of Close with data 1 in NoBrowserClose.
                case LockdownKey.CloseDisable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoBrowserClose", KeyPath = @"HKEY_CURRENT_USER\Software\Policies\Microsoft\Internet Explorer\Restrictions", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Favorites pair, NoFavorites, same key and polarity.
                case LockdownKey.FavoritesEnable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoFavorites", KeyPath = @"HKEY_CURRENT_USER\Software\Policies\Microsoft\Internet Explorer\Restrictions", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Disable side of Favorites with data 1.
                case LockdownKey.FavoritesDisable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoFavorites", KeyPath = @"HKEY_CURRENT_USER\Software\Policies\Microsoft\Internet Explorer\Restrictions", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // NavButton pair, NoNavButtons, same key and polarity.
                case LockdownKey.NavButtonEnable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoNavButtons", KeyPath = @"HKEY_CURRENT_USER\Software\Policies\Microsoft\Internet Explorer\Restrictions", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Disable side of NavButton with data 1.
                case LockdownKey.NavButtonDisable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoNavButtons", KeyPath = @"HKEY_CURRENT_USER\Software\Policies\Microsoft\Internet Explorer\Restrictions", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Printing pair, NoPrinting, same key and polarity.
                case LockdownKey.PrintingEnable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoPrinting", KeyPath = @"HKEY_CURRENT_USER\Software\Policies\Microsoft\Internet Explorer\Restrictions", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Disable side of Printing with data 1.
                case LockdownKey.PrintingDisable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoPrinting", KeyPath = @"HKEY_CURRENT_USER\Software\Policies\Microsoft\Internet Explorer\Restrictions", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // HomePage has no Enable/Disable partner. It writes Parameters as string data to
                // "Start Page" under the non-policy Main key, so null Parameters gives an entry
                // with a null KeyValue, not an empty string.
                case LockdownKey.HomePage:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "Start Page", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\Main", KeyValue = key.Parameters, KeyType = RegistryValueKind.String });
                        break;
                    }
                // The four USB cases each add one special action that carries only a KeyName, with
                // no path, data or Parameters, so the name alone selects what is done.
                case LockdownKey.USBReadOnlyEnable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.SpecialAction, KeyName = "USBReadOnlyEnable" });
                        break;
                    }
                // Counterpart of USBReadOnlyEnable; as above, only KeyName differs.
                case LockdownKey.USBReadOnlyDisable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.SpecialAction, KeyName = "USBReadOnlyDisable" });
                        break;
                    }
                // USBAccessEnable is a separate pair from the read-only one, so access and
                // read-only are toggled independently.
                case LockdownKey.USBAccessEnable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.SpecialAction, KeyName = "USBAccessEnable" });
                        break;
                    }
                // Counterpart of USBAccessEnable with no data.
                case LockdownKey.USBAccessDisable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.SpecialAction, KeyName = "USBAccessDisable" });
                        break;
                    }
                // Run pair, NoRun, in the Explorer policy key. Disable writes 1 and Enable 0.
                case LockdownKey.RunDisable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoRun", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Enable side of Run with data 0.
                case LockdownKey.RunEnable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoRun", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Always writes NoChangeStartMenu as 1. On OS version 6.2 or later it also queues
                // the same ContextMenuStartWin10Disable special action that the case of that name
                // adds with no version test.
                case LockdownKey.DragAndDropDisable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoChangeStartMenu", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        // Environment.OSVersion is read at call time, so the list length depends
                        // on the machine. A 10.0 system gets two entries here; a 6.1 system gets
                        // one.
                        if (Environment.OSVersion.Version.CompareTo(Win10Ver) >= 0)
                            registryDetails.Add(new RegistryDetails() { Action = RegistryDetailsActions.SpecialAction, KeyName = "ContextMenuStartWin10Disable" });

                        break;
                    }
                // Mirror of DragAndDropDisable: NoChangeStartMenu goes to 0, and the enable
                // special action is added only when the same version test passes.
                case LockdownKey.DragAndDropEnable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoChangeStartMenu", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        if (Environment.OSVersion.Version.CompareTo(Win10Ver) >= 0)
                            registryDetails.Add(new RegistryDetails() { Action = RegistryDetailsActions.SpecialAction, KeyName = "ContextMenuStartWin10Enable" });

                        break;
                    }
                // Writes two values in a WindowsUpdate policy key of their own. Disable gives
                // DisableWindowsUpdateAccess 1 and DisableWindowsUpdateAccessMode 0, and Enable
                // swaps both, so after either case the two hold opposite data.
                case LockdownKey.ChangeWindowsUpdateSettingsDisable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\WindowsUpdate]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "DisableWindowsUpdateAccess", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\WindowsUpdate", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\WindowsUpdate]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "DisableWindowsUpdateAccessMode", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\WindowsUpdate", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });

                        break;
                    }
                // Enable side with the data of both values swapped relative to Disable.
                case LockdownKey.ChangeWindowsUpdateSettingsEnable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\WindowsUpdate]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "DisableWindowsUpdateAccess", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\WindowsUpdate", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\WindowsUpdate]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "DisableWindowsUpdateAccessMode", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\WindowsUpdate", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });

                        break;
                    }
                // The AddingPrinters and RemovingPrinters pairs write NoAddPrinter and
                // NoDeletePrinter in the Explorer policy key, with Disable 1 and Enable 0.
                case LockdownKey.AddingPrintersDisable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoAddPrinter", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Enable side of AddingPrinters with data 0.
                case LockdownKey.AddingPrintersEnable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoAddPrinter", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // RemovingPrinters is a separate value from AddingPrinters, so one can be
                // restricted without the other.
                case LockdownKey.RemovingPrintersDisable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoDeletePrinter", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Enable side of RemovingPrinters with data 0.
                case LockdownKey.RemovingPrintersEnable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoDeletePrinter", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // The LockTaskBar pair writes TaskbarSizeMove under Explorer\Advanced, not a
                // policy key. Disable writes 1 and Enable 0.
                case LockdownKey.LockTaskBarDisable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "TaskbarSizeMove", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Enable side of LockTaskBar with data 0.
                case LockdownKey.LockTaskBarEnable:
                    {
                        // [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced]
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "TaskbarSizeMove", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // The ChangeWallpaper pair uses the ActiveDesktop policy key, with Disable 1 and
                // Enable 0.
                case LockdownKey.ChangeWallpaperDisable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoChangingWallPaper", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\ActiveDesktop", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Enable side of ChangeWallpaper with data 0.
                case LockdownKey.ChangeWallpaperEnable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "NoChangingWallPaper", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\ActiveDesktop", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // The DeleteCookies pair is asymmetric. Disable writes CleanCookies as 0 under the
                // local-machine Privacy policy key, while Enable deletes the value instead of
                // writing 1.
                case LockdownKey.DeleteCookiesDisable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "CleanCookies", KeyPath = @"HKEY_LOCAL_MACHINE\Software\Policies\Microsoft\Internet Explorer\Privacy", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Enable removes CleanCookies, so afterwards no such value remains rather than one
                // holding 0 or 1.
                case LockdownKey.DeleteCookiesEnable:
                    {
                        // A DeleteValue entry carries a KeyName and a full path but no KeyType or
                        // data.
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.DeleteValue, KeyName = "CleanCookies", KeyPath = @"HKEY_LOCAL_MACHINE\Software\Policies\Microsoft\Internet Explorer\Privacy" });
                        break;
                    }
                // RestrictAppEnable clears the old state first: it deletes the DisallowRun subkey
                // and the DisableCMD value, both through HKEY_USERS and the hive from
                // GetCurrentUserPath. It then sets the DisallowRun flag and sorts each listed name
                // into one of three entry kinds. The clearing means the new list replaces an
                // earlier one rather than adding to it.
                case LockdownKey.RestrictAppEnable:
                    {
                        // As with DisallowCpl, this deletion reaches the same subkey the
                        // HKEY_CURRENT_USER writes below do only when the hive GetCurrentUserPath
                        // picks is the current user's.
                        registryDetails.Add(new RegistryDetails()
                        {
                            Action = RegistryDetailsActions.DeleteKey,
                            KeyPath = $@"{GetCurrentUserPath()}\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\DisallowRun",
                            KeyRoot = Registry.Users
                        });

                        // Delete logged user cmd restriction
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.DeleteValue, KeyRoot = Registry.Users, KeyName = "DisableCMD", KeyPath = $@"{GetCurrentUserPath()}\Software\Policies\Microsoft\Windows\System" });

                        // DisableCMD is cleared above and set again below only if cmd.exe is in
                        // the list. A later rule that leaves cmd.exe out therefore ends up without
                        // that value.
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "DisallowRun", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        // With null Parameters, only the two deletions and the flag are added.
                        if (key.Parameters != null)
                        {
                            // Split on ';' keeps empty pieces, for example from a trailing
                            // semicolon; the check below skips them.
                            var apps = key.Parameters.Split(';');
                            for (int i = 0; i < apps.Length; i++)
                            {
                                if (!string.IsNullOrEmpty(apps[i]))
                                {
                                    // Each entry is compared in lower case with the invariant
                                    // culture. One that contains "?modernui" anywhere becomes a
                                    // BlockAppWin10 special action. One equal to "cmd.exe" becomes
                                    // DisableCMD 1 instead of a DisallowRun name. Anything else
                                    // goes into DisallowRun with its original spelling. The final
                                    // else binds to the cmd.exe test, which makes this a three-way
                                    // choice. For example, "Notepad.exe;CMD.EXE;Calc?ModernUI"
                                    // gives the string "Notepad.exe", DisableCMD 1, and
                                    // BlockAppWin10 "calc".
                                    if (apps[i].ToLowerInvariant().Contains("?modernui"))
                                    {
                                        // The value is lower-cased, the marker is removed wherever
                                        // it appears, and surrounding spaces are trimmed. For
                                        // example, "  Foo ?ModernUI" becomes "  foo ?modernui",
                                        // then "  foo ", then "foo".
                                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.SpecialAction, KeyName = "BlockAppWin10", KeyValue = apps[i].ToLowerInvariant().Replace("?modernui", "").Trim() });
                                    }
                                    else
                                        if (apps[i].ToLowerInvariant() == "cmd.exe")
                                            registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "DisableCMD", KeyPath = @"HKEY_CURRENT_USER\Software\Policies\Microsoft\Windows\System", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                                    else
                                        registryDetails.Add(new RegistryDetails
                                        {
                                            Action = RegistryDetailsActions.AddUpdateValue,
                                            KeyName = apps[i],
                                            KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\DisallowRun",
                                            KeyValue = apps[i],
                                            KeyType = RegistryValueKind.String
                                        });
                                }
                            }
                        }
                        break;
                    }
                // Sets the DisallowRun flag to 0, queues UnblockAppWin10 with the raw Parameters,
                // and deletes DisableCMD. Unlike the block path, Parameters is not split,
                // lower-cased or stripped of markers here. The DisallowRun subkey and its names
                // stay until the next RestrictAppEnable deletes them.
                case LockdownKey.RestrictAppDisable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "DisallowRun", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });

                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.SpecialAction, KeyName = "UnblockAppWin10", KeyValue = key.Parameters });

                        // Uses the same HKEY_USERS form and hive selection as the DisableCMD
                        // deletion in RestrictAppEnable.
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.DeleteValue, KeyRoot = Registry.Users, KeyName = "DisableCMD", KeyPath = $@"{GetCurrentUserPath()}\Software\Policies\Microsoft\Windows\System" });
                        break;
                    }
                // The CortanaSearch pair queues special actions whose KeyValue is the fixed name
                // "SearchUI.exe"; rule Parameters are not used.
                case LockdownKey.CortanaSearchEnable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.SpecialAction, KeyName = "SearchStartMenuEnable", KeyValue = "SearchUI.exe" });
                        break;
                    }
                // Counterpart of CortanaSearchEnable with the same fixed KeyValue; only KeyName
                // differs.
                case LockdownKey.CortanaSearchDisable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.SpecialAction, KeyName = "SearchStartMenuDisable", KeyValue = "SearchUI.exe" });
                        break;
                    }
                // The taskbar icon pair writes SearchboxTaskbarMode under the non-policy Search
                // key. Enable writes 1 and Disable 0, the reverse of the No* pairs.
                case LockdownKey.CortanaSearchTaskBarIconEnable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "SearchboxTaskbarMode", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Search", KeyValue = "00000001", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // Disable side writes 0, following this pair's inverted data.
                case LockdownKey.CortanaSearchTaskBarIconDisable:
                    {
                        registryDetails.Add(new RegistryDetails { Action = RegistryDetailsActions.AddUpdateValue, KeyName = "SearchboxTaskbarMode", KeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Search", KeyValue = "00000000", KeyType = RegistryValueKind.DWord });
                        break;
                    }
                // This pair queues its special action on every OS version. The DragAndDrop cases
                // queue the same actions only when the OS version is 6.2 or later.
                case LockdownKey.ContextMenuStartWin10Enable:
                    {
                        registryDetails.Add(new RegistryDetails() { Action = RegistryDetailsActions.SpecialAction, KeyName = "ContextMenuStartWin10Enable" });
                        break;
                    }
                // Counterpart of ContextMenuStartWin10Enable, added with no version test.
                case LockdownKey.ContextMenuStartWin10Disable:
                    {
                        registryDetails.Add(new RegistryDetails() { Action = RegistryDetailsActions.SpecialAction, KeyName = "ContextMenuStartWin10Disable" });
                        break;
                    }
            }

            return registryDetails;
        }

        /// <summary>
        /// Scans the hive names under HKEY_USERS and returns the first that starts with S-1-5-21
        /// and does not end in _Classes. It returns null if none matches, and callers interpolate
        /// that null as an empty string.
        /// </summary>
        private static string GetCurrentUserPath()
        {
            string currentUserPath = null;
            // GetSubKeyNames lists only the hives currently loaded under HKEY_USERS, so the result
            // depends on which users are loaded when the method is called.
            var hives = Registry.Users.GetSubKeyNames();
            foreach (var hive in hives)
            {
                // A hive whose name ends in _Classes shares its account's S-1-5-21 prefix. Without
                // the EndsWith test, the first match could be such a classes hive, and the
                // DisallowCpl, DisallowRun and DisableCMD paths would be built under it.
                if (hive.StartsWith("S-1-5-21") && !hive.EndsWith("_Classes"))
                {
                    currentUserPath = hive;
                    // The first match wins. When several account hives are loaded, the order
                    // GetSubKeyNames returns decides which one is used.
                    break;
                }
            }
            return currentUserPath;
        }

        /// <summary>
        /// Maps each listed drive letter to its own bit: A: is 1 (bit 0), C: is 4 and Z: is
        /// 0x2000000 (bit 25), and the bits are summed. For example, "A:;C:;Z:" gives 1 + 4 +
        /// 33554432 = 33554437.
        /// </summary>
        private static long GetDrivesValues(string parameters)
        {
            // The accumulator starts at 0, so input with no recognised letters yields 0, the same
            // value the enable cases write.
            long drives = 0;
            // The table is rebuilt on each call. Its keys are an upper-case letter followed by a
            // colon, and the default string comparer is case-sensitive, so "c:" and a bare "C" are
            // not recognised.
            var driveBits = new Dictionary<string, long>()
            {
                ["A:"] = 0x0001,
                ["B:"] = 0x0002,
                ["C:"] = 0x0004,
                ["D:"] = 0x0008,
                ["E:"] = 0x0010,
                ["F:"] = 0x0020,
                ["G:"] = 0x0040,
                ["H:"] = 0x0080,
                ["I:"] = 0x0100,
                ["J:"] = 0x0200,
                ["K:"] = 0x0400,
                ["L:"] = 0x0800,
                ["M:"] = 0x1000,
                ["N:"] = 0x2000,
                ["O:"] = 0x4000,
                ["P:"] = 0x8000,
                ["Q:"] = 0x10000,
                ["R:"] = 0x20000,
                ["S:"] = 0x40000,
                ["T:"] = 0x80000,
                ["U:"] = 0x100000,
                ["V:"] = 0x200000,
                ["W:"] = 0x400000,
                ["X:"] = 0x800000,
                ["Y:"] = 0x1000000,
                ["Z:"] = 0x2000000,
            };

            // Null or empty parameters skip the loop and return 0.
            if (!string.IsNullOrEmpty(parameters))
            {
                // Split keeps empty pieces and does not trim. Empty pieces, " C:" with a space, or
                // unknown tokens like "AA:" fail the lookup below and are skipped without error.
                var letters = parameters.Split(';');

                foreach (string letter in letters)
                {
                    if (driveBits.ContainsKey(letter))
                    {
                        // Bits are summed with += rather than combined with |, so a letter listed
                        // twice is added twice. For example, "C:;C:" yields 8.
                        drives += driveBits[letter];
                    }
                }
            }

            return drives;
        }

    }
}
