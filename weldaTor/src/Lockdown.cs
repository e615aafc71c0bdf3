/*
 * Enforces lockdown rules on a Windows machine by rewriting registry values, blocking executables,
 * restricting USB storage and Internet Explorer sites, and forcing a group policy refresh. The
 * host calls SetContext, which snapshots the current HKLM values into Rules\Hklm.bak, and then
 * routes AddRule, DeleteRule and OnLogin through ExecuteAction. AddRule stores the rule JSON as a
 * .lck file. It applies the rule only when the session user matches one of the rule's users or
 * groups; that user is found by running the GetADGroups.exe helper through the tray. OnLogin
 * restores the HKLM snapshot, clears app blocks that carry the plugin's marker when the OS reaches
 * LockdownConfiguration.Win10Ver, and replays every stored .lck file. CurrentUser and
 * CurrentDomain, set by GetConnectedUser, pick the HKEY_USERS hive that receives HKCU settings, so
 * the user lookup must run before any rule is applied.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.DirectoryServices;
using Miletia.Common.Plugin;
using Miletia.Common.Models.ApplicationConfiguration;
using Miletia.Common.Commands.ApplicationConfiguration;
using Miletia.Common.Models.DeviceSecurity;
using Miletia.Common.Commands.DeviceSecurity;
using Miletia.Common;
using Miletia.Common.Command;
using Miletia.Common.Models;
using Newtonsoft.Json;
using Microsoft.Win32;
using weldaTor.Models;

namespace weldaTor
{
    /// <summary>
    /// Plugin object kept between calls: CurrentUser, CurrentDomain and canWriteLogs persist across
    /// actions, so any method that reads the session user depends on the most recent
    /// GetConnectedUser run.
    /// </summary>
    public class Lockdown : IPlugin
    {
        /// <summary>
        /// Host services supplied by SetContext. Every tray or agent command goes through it, and
        /// so does the machine name used to tell local accounts from domain ones, so it must be set
        /// before ExecuteAction runs.
        /// </summary>
        public IPluginContext context { get; set; }
        public List<Assembly> LoadedAssemblies { get; set; }
        public string Name { get { return "weldaTor"; } }
        /// <summary>
        /// Textual hive prefixes tested with StartsWith against configuration paths. Only HKLM
        /// paths are backed up, and HKCU paths are redirected to the session user's HKEY_USERS
        /// hive.
        /// </summary>
        private const string HKCU = "HKEY_CURRENT_USER";
        private const string HKLM = "HKEY_LOCAL_MACHINE";
        /// <summary>
        /// Lowest OS version the plugin acts on. SetContext and ExecuteAction both compare
        /// Environment.OSVersion.Version against it with CompareTo, so an equal version passes.
        /// </summary>
        private readonly Version minVer = new Version(6, 1, 760);

        /// <summary>
        /// Account name and domain of the session user, written only by GetConnectedUser when the
        /// helper returns text containing a backslash. GetCurrentUserPath matches them against each
        /// hive's Volatile Environment, and ManageContextMenuStartWin10 builds profile paths from
        /// CurrentUser. Both stay null until the first successful lookup.
        /// </summary>
        private string CurrentUser { get; set; }
        private string CurrentDomain { get; set; }

        /// <summary>
        /// Global switch read by LogsPlugin. It is set to false around the HKLM restore in OnLogin
        /// and around InitIeRestrictions, which keeps those bulk registry writes out of the log.
        /// </summary>
        private bool canWriteLogs = true;

        public Lockdown() { }

        public void SetContext(IPluginContext context)
        {
            // The snapshot is taken here, before any rule can run, so it captures pre-lockdown
            // values. BackupHKLMValues catches its own errors, so a failed backup does not stop
            // SetContext.
            this.context = context;
            // BackupHKLMValues requires a compatible Windows version
            if (Environment.OSVersion.Version.CompareTo(minVer) >= 0)
                BackupHKLMValues();
        }

        /// <summary>
        /// Make a backup of all HKLM regkey values 
        /// it will be restored at logon to set up the valid one of the current user
        /// </summary>
        private void BackupHKLMValues()
        {
            // The list is reloaded from Hklm.bak when that file exists, so entries captured on an
            // earlier install survive. An entry already in the list is never read again, which
            // keeps the original value rather than one a rule has written since.
            List<LockdownHklmBackupModel> backupKeys = null;
            try
            {
                // Reload if already a backup is present (in case of uninstall/install plugin without cleaning)
                string backupFile = Path.Combine(GetLockdownRulesFolder(), "Hklm.bak");
                if (!File.Exists(backupFile))
                {
                    backupKeys = new List<LockdownHklmBackupModel>();
                }
                else
                {
                    var content = File.ReadAllText(backupFile);
                    // The file holds the JSON list written at the end of this method. A read or
                    // parse failure jumps to the catch, and the file is then left as it was.
                    backupKeys = JsonConvert.DeserializeObject<List<LockdownHklmBackupModel>>(content);
                }

                // for each registry key of each lockdown key find its corresponding HKLM value
                foreach (int enumKey in Enum.GetValues(typeof(LockdownKey)))
                {
                    // A rule key model is built for each LockdownKey value so GetConfigurations
                    // returns every registry entry any rule could touch. The snapshot therefore
                    // covers all possible changes, not just those of the rules currently stored.
                    LockdownRuleKeyModel lockdownRule = new LockdownRuleKeyModel();
                    lockdownRule.Key = (LockdownKey)enumKey;

                    var registryKeys = LockdownConfiguration.GetConfigurations(lockdownRule);
                    foreach (var key in registryKeys)
                    {
                        // warning : format keyValue for HKLM only
                        if (key.KeyPath != null && key.KeyPath.StartsWith(HKLM))
                        {
                            // Entries are identified by path plus value name: KeyPath
                            // "HKEY_LOCAL_MACHINE\Software\X" with KeyName "Y" gives
                            // "HKEY_LOCAL_MACHINE\Software\X\Y". HklmBackupExist compares this
                            // string exactly, case included.
                            LockdownHklmBackupModel backupKey = new LockdownHklmBackupModel()
                            {
                                key = string.Format("{0}\\{1}", key.KeyPath, key.KeyName)
                            };
                            if (!HklmBackupExist(backupKeys, backupKey))
                            {
                                // Each backed-up entry becomes a ready-made restore instruction
                                // for RegistryMgmt. An existing value is written back from
                                // KeyObjectValue with the entry's KeyType. A missing value, for
                                // which GetValue returns null, becomes DeleteValue, so OnLogin
                                // removes whatever a rule later created there.
                                key.KeyObjectValue = Registry.GetValue(key.KeyPath, key.KeyName, null);
                                if (key.KeyObjectValue != null)
                                    key.Action = RegistryDetailsActions.AddUpdateValueBinary;
                                else
                                    key.Action = RegistryDetailsActions.DeleteValue;

                                // The configuration entry itself is stored with its action
                                // replaced, so the JSON keeps KeyPath, KeyName and KeyType
                                // alongside the captured value.
                                backupKey.value = key;
                                backupKeys.Add(backupKey);
                            }
                        }
                    }
                }
                // The whole list is rewritten on each call, including entries merged from the
                // previous file.
                var result = JsonConvert.SerializeObject(backupKeys);
                File.WriteAllText(backupFile, result);
            }
            catch (Exception ex)
            {
                // Only the message is logged. If no backup file was ever written, OnLogin skips
                // the restore step.
                LogsPlugin(string.Format("BackupHKLMValues - {0}", ex.Message));
            }
        }

        /// <summary>
        /// Check if the key still exist in backup file
        /// </summary>
        private bool HklmBackupExist(List<LockdownHklmBackupModel> keyList, LockdownHklmBackupModel model)
        {
            // Linear scan using ordinal, case-sensitive equality on the combined path string. An
            // empty list returns false, so the first run backs up every HKLM entry it finds.
            bool isExist = false;
            foreach (var key in keyList)
            {
                if (key.key == model.key)
                {
                    isExist = true;
                    break;
                }
            }
            return isExist;
        }

        /// <summary>
        /// Execute any of the plugin actions from the agent
        /// </summary>
        /// <param name="action"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public PluginResult ExecuteAction(string action, string parameters)
        {
            // An unrecognised action returns this default result with no error set.
            var result = new PluginResult();

            // the plugin is only compatible with WindowsNT
            if (Environment.OSVersion.Version.CompareTo(minVer) >= 0)
            {
                // Parameters are logged verbatim, so a rule's full JSON ends up in the log file.
                LogsPlugin(string.Format("ExecuteAction() - action: {0}", action));
                LogsPlugin(string.Format("ExecuteAction() - parameters: {0}", parameters));
                switch (action)
                {
                    case "AddRule":
                        // IE restriction defaults are written before the rule itself, so the
                        // rule's own IE settings are applied on top of them. DeleteRule skips this
                        // step because it changes no registry state.
                        InitIeRestrictions();
                        result = ManagePluginErrors(AddRule(parameters));
                        break;
                    case "OnLogin":
                        InitIeRestrictions();
                        result = ManagePluginErrors(OnLogin());
                        break;
                    case "DeleteRule":
                        // DeleteRule only removes the stored file and reverts nothing itself. HKLM
                        // values the rule wrote stay until the next OnLogin restores the backup
                        // and replays the remaining rules.
                        result = ManagePluginErrors(DeleteRule(parameters));
                        break;
                }
            }
            else
            {
                // Any version below minVer is rejected with an error result, whatever the action.
                result = ManagePluginErrors("The plugin is only compatible with Windows 7.");
            }
            return result;

        }

        /// <summary>
        /// Turns an action's concatenated error text into a PluginResult: null or empty means
        /// success, and anything else sets Error and carries the text as Message. In C#,
        /// concatenating two null strings gives an empty string, so callers that append step
        /// results still report success when every step returned null.
        /// </summary>
        private PluginResult ManagePluginErrors(string resultAction)
        {
            var result = new PluginResult();
            if (!string.IsNullOrEmpty(resultAction))
            {
                result.Error = true;
                result.Message = resultAction;
            }
            return result;
        }

        /// <summary>
        /// Delete the ruleFile.lck
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private string DeleteRule(string parameters)
        {
            string result = null;
            try
            {
                string ruleFolder = GetLockdownRulesFolder();
                // parameters is the bare rule name, the same value CreateRuleFile takes from
                // rule.Name. For example, "Kiosk" maps to Rules\Kiosk.lck.
                string ruleFile = string.Format("{0}.lck", Path.Combine(ruleFolder, parameters));
                // A name such as "..\other" resolves outside Rules and is rejected here before any
                // file is touched.
                if (!IsInsideFolder(ruleFolder, ruleFile))
                {
                    throw new ArgumentException(string.Format("Invalid rule name: {0}", parameters));
                }
                // Deleting a rule that has no file is not treated as an error.
                if (File.Exists(ruleFile))
                {
                    File.Delete(ruleFile);
                }
            }
            catch (Exception ex)
            {
                // Failures come back as text rather than exceptions, and ExecuteAction turns that
                // text into an error result.
                result += ex.Message;
            }
            return result;
        }

        /// <summary>
        /// First, restore HKLM values
        /// Then reopen all rules
        /// </summary>
        /// <returns></returns>
        private string OnLogin()
        {
            // Errors from individual rules are appended to result. An exception that escapes
            // AddRule replaces everything gathered so far with its own message.
            string result = null;
            try
            {
                // Restore HKLM Values
                string backupFile = Path.Combine(GetLockdownRulesFolder(), "Hklm.bak");
                if (File.Exists(backupFile))
                {
                    var data = File.ReadAllText(backupFile);
                    var keyList = JsonConvert.DeserializeObject<List<LockdownHklmBackupModel>>(data);
                    // Logging is paused so the restore does not write one line per entry.
                    // RegistryMgmt catches its own failures, so one bad entry does not stop the
                    // rest.
                    canWriteLogs = false;
                    foreach (var key in keyList)
                    {
                        // Each entry already carries AddUpdateValueBinary or DeleteValue from
                        // BackupHKLMValues. This returns HKLM to its pre-lockdown state before the
                        // stored rules are replayed.
                        RegistryMgmt(key.value);
                    }
                    canWriteLogs = true;
                }

                // Clear blocked Apps
                if (Environment.OSVersion.Version.CompareTo(LockdownConfiguration.Win10Ver) >= 0)
                {
                    // Only subkeys marked by BlockAppsRunning are cleared. Blocks from deleted
                    // rules therefore disappear, and the replay below blocks again the apps that
                    // stored rules still name.
                    var root = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Image File Execution Options", true);
                    ClearBlockedAppsWin10(root);
                }

                // Launch all rule files
                string ruleFolder = GetLockdownRulesFolder();
                // Every stored rule is replayed with createFile false, so the files are not
                // rewritten, and each rule is matched again against the user now logged on.
                foreach (string file in Directory.GetFiles(ruleFolder, "*.lck"))
                {
                    LogsPlugin(string.Format("OnLogin() - rule found: {0}", file));
                    string json;
                    using (StreamReader reader = new StreamReader(file))
                    {
                        json = reader.ReadToEnd();
                    }
                    // AddRule's error text is appended. Exceptions it throws, such as a JSON parse
                    // failure, fall to the catch below and end the replay.
                    result += AddRule(json, createFile: false);
                }
            }
            catch (Exception ex)
            {
                result = ex.Message;
                LogsPlugin(string.Format("OnLogin() - ERROR - {0}", ex.Message));
            }
            return result;
        }

        /// <summary>
        /// Add a new rule file
        /// This method is also called from OnLogin
        /// </summary>
        /// <param name="parameters"></param>
        private string AddRule(string parameters, bool createFile = true)
        {
            // Collects concatenated error text; null or empty means success.
            string result = null;

            // The raw JSON is kept in parameters so CreateRuleFile can store it unchanged for
            // replay. A parse error here is not caught in this method: it propagates out of
            // ExecuteAction for the AddRule action, and into OnLogin's catch during replay.
            var rule = JsonConvert.DeserializeObject<LockdownRuleModel>(parameters);
            LogsPlugin(string.Format("AddRule() - file deserialized"));

            if (createFile)
            {
                // A failure to write the file is recorded, but the rule is still evaluated and
                // applied.
                result += CreateRuleFile(rule, parameters);
            }

            // Set by GetConnectedUser when the account's domain equals the agent's machine name.
            // RuleNeedToBePlayed then skips the AD group query.
            bool isLocalAccount = false;
            // get connected user through the tray
            string connectedUser = GetConnectedUser(ref isLocalAccount);
            // apply rule only if rule could be rat the connected user
            if (!string.IsNullOrEmpty(connectedUser) && RuleNeedToBePlayed(connectedUser, rule, isLocalAccount))
            {
                // ForceGpupdate runs only when the rule was applied, after all of its registry
                // writes.
                result += ApplyRules(rule);
                // force gpupdate to apply the changes (local policy only exists for pro edition)
                ForceGpupdate();
            }

            return result;
        }

        /// <summary>
        /// Verify if the group of the session's user is concerned by the current rule
        /// </summary>
        /// <param name="connectedUser"></param>
        /// <returns></returns>
        private bool RuleNeedToBePlayed(string connectedUser, LockdownRuleModel model, bool isLocalAccount)
        {
            // Returns true when any entry of model.Users matches, ignoring case, a local group of
            // the user, an AD group (domain accounts only), or the user name itself.
            bool canApplyRule = false;

            LogsPlugin(string.Format("RuleNeedToBePlayed() - connected User: {0}", connectedUser));

            // Get Users info

            // Local claims
            var localClaims = GetUserLocalGroups(connectedUser.Substring(connectedUser.LastIndexOf('\\') + 1), Environment.MachineName);

            // AD Claims
            IList<string> externClaims = new List<string>();
            // Local accounts skip the AD query and with it the helper's retry loop.
            if (!isLocalAccount)
                externClaims = this.GetUserADGroups(connectedUser);

            // check claims
            foreach (string userClaim in model.Users)
            {
                // Local Groups
                foreach (string localClaim in localClaims)
                {
                    // The breaks inside the two group loops only end that inner loop; the outer
                    // loop stops at the canApplyRule check below.
                    if (localClaim.ToLower() == userClaim.ToLower())
                    {
                        LogsPlugin(string.Format("Local group find to apply rule: {0}", userClaim));
                        canApplyRule = true;
                        break;
                    }
                }

                // External Groups
                foreach (string externClaim in externClaims)
                {
                    if (externClaim.ToLower() == userClaim.ToLower())
                    {
                        LogsPlugin(string.Format("AD group find to apply rule: {0}", userClaim));
                        canApplyRule = true;
                        break;
                    }
                }

                // The direct user test compares against connectedUser exactly as GetConnectedUser
                // returned it: the bare name for local accounts and "DOMAIN\name" otherwise. Rule
                // entries must use the same form to match.
                if (canApplyRule)
                {
                    break;
                }
                // Local Users
                else if (userClaim.ToLower() == connectedUser.ToLower())
                {
                    LogsPlugin(string.Format("User find to apply rule: {0}", userClaim));
                    canApplyRule = true;
                    break;
                }
            }

            return canApplyRule;
        }

        /// <summary>
        /// Asks GetADGroups.exe, through the tray, for the user's groups and splits the reply on
        /// ';'. The helper receives only the part after the first backslash, so "CORP\jdoe" is sent
        /// as "jdoe".
        /// </summary>
        public IList<string> GetUserADGroups(string userName)
        {
            // Split the machine name to send this arg only
            List<string> groupsList = new List<string>();
            if (userName.Contains("\\"))
            {
                var userParts = userName.Split(new[] { '\\' });
                if (userParts.Length > 1)
                {
                    userName = userParts[1];
                }
            }

            LogsPlugin(string.Format("The user {0} is member of:", userName));

            // Seeded with a ModelError so the loop runs at least once.
            CommandResponse response = new CommandResponse() { ResponseValue = new ModelError() };
            int iteration = 0;
            // If no connexion, try to get groups 16 times, every 10 seconds
            while (response.ResponseValue is ModelError && iteration < 16)
            {
                response = ExecuteCommandGroups(userName);
                LogsPlugin(string.Format("Response of get ADgroups: {0}", response.ResponseValue.Message));
                iteration++;
                // The pause follows every attempt, including a successful one. The lookup
                // therefore takes at least 10 seconds, and at most 16 tries of about 160 seconds
                // in all.
                Thread.Sleep(10000);
            }

            if (response.ResponseValue != null && response.ResponseValue.Message != null)
            {
                // A reply of "Admins;Users" yields two entries, and an empty Message yields one
                // empty entry.
                var listGroups = response.ResponseValue.Message.Split(new[] { ';' });
                if (listGroups != null && listGroups.Length > 0)
                {
                    foreach (string group in listGroups)
                    {
                        groupsList.Add(group);
                        LogsPlugin(group);
                    }
                }
            }

            return groupsList;

        }

        /// <summary>
        /// Start a custom Dll to extract groups 
        /// </summary>
        /// <param name="userName"></param>
        /// <returns></returns>
        private CommandResponse ExecuteCommandGroups(string userName)
        {
            // The helper path is built by replacing the assembly file name, so the DLL must keep
            // the name weldaTor.dll.
            string path = Assembly.GetExecutingAssembly().Location.Replace("weldaTor.dll", "GetADGroups.exe");
            
            LogsPlugin(string.Format("Path for ADGroups.exe: {0}", path));
            // Runs the helper through the tray with the user name as its only argument. The path
            // is quoted so a folder containing spaces stays a single argument.
            var response = context.ExecuteCommand(new LaunchCmdTrayCommand
            {
                Model = new LaunchCmdModel() { Path = "\"" + path + "\"", Timeout = 3000, Parameters = userName }
            });
            return response;
        }

        /// <summary>
        /// GetGroups of a local user
        /// </summary>
        /// <param name="userAccountName"></param>
        /// <param name="computerName"></param>
        /// <returns></returns>
        private IList<string> GetUserLocalGroups(string userAccountName, string computerName)
        {
            // Collects the names of local groups whose member list contains the account, comparing
            // names exactly.
            var result = new List<string>();
            // Outside Windows there is no WinNT provider: the local groups are the /etc/group
            // lines ("name:x:gid:member,member") that list the account.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                foreach (string line in File.ReadAllLines("/etc/group"))
                {
                    var fields = line.Split(':');
                    // For example, the line "wheel:x:10:alice,bob" adds "wheel" for account "bob".
                    // Lines with fewer than four fields are skipped.
                    if (fields.Length > 3 && Array.IndexOf(fields[3].Split(','), userAccountName) >= 0)
                        result.Add(fields[0]);
                }
                return result;
            }
            // WinNT://Domain/User[Parameters]
            var computer = new DirectoryEntry(
                string.Format("WinNT://{0},Computer", computerName),
                null,
                null,
                AuthenticationTypes.Secure);
            // Walks every child of the computer object and keeps only groups. Each group is looked
            // up again by name so its Members method can be invoked through ADSI.
            foreach (DirectoryEntry child in computer.Children)
            {
                if (child.SchemaClassName != "Group") continue;
                var groupName = child.Name;
                using (var groupEntry = computer.Children.Find(groupName, @"Group"))
                {
                    foreach (var member in (IEnumerable)groupEntry.Invoke("Members"))
                    {
                        // Members yields raw ADSI objects, which are wrapped in DirectoryEntry
                        // only to read their Name. That name is compared case-sensitively with the
                        // account name.
                        if (new DirectoryEntry(member).Name == userAccountName)
                        {
                            result.Add(groupName);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Force gpupdate from plugin (local policy)
        /// </summary>
        private void ForceGpupdate()
        {
            // Setup local policy in case of the GPO doesn't exist
            SetupLocalPolicy();

            // SetupLocalPolicy runs first so the user's local policy history exists before the
            // refresh. The tray launch is tried first; only a ModelError response triggers a
            // second launch through LaunchCmdCommand, and that second response is not inspected.
            var response = context.ExecuteCommand(new LaunchCmdTrayCommand
            {
                Model = new LaunchCmdModel() { Path = "gpupdate /Force", Timeout = 60000 }
            });

            if (response.ResponseValue is ModelError)
            {
                LogsPlugin(string.Format("GpUpdate failed by tray - {0}", response.ResponseValue.Message));

                context.ExecuteCommand(new LaunchCmdCommand
                {
                    Model = new LaunchCmdModel() { Path = "gpupdate /Force", Timeout = 60000 }
                });
            }
        }

        private void SetupLocalPolicy()
        {
            // The only test is whether DisplayName exists under the session user's policy history.
            // When it is absent, the full set of values below is written; otherwise nothing
            // changes. GetCurrentUserPath depends on CurrentUser and CurrentDomain having been set
            // by GetConnectedUser.
            var result = Registry.GetValue(string.Format("{0}\\{1}", GetCurrentUserPath(), "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Group Policy\\History\\{35378EAC-683F-11D2-A89A-00C04FBBCFA2}\\0"), "DisplayName", null);
            if (result == null)
            {
                LogsPlugin("Local GPO doesn't exist, create it");
                var root = string.Format("{0}\\{1}", GetCurrentUserPath(), "Software\\Microsoft\\Windows\\CurrentVersion\\Group Policy\\History\\{35378EAC-683F-11D2-A89A-00C04FBBCFA2}\\0");
                Registry.SetValue(root, "Options", "00000000", RegistryValueKind.DWord);
                Registry.SetValue(root, "Version", "00010001", RegistryValueKind.DWord);
                Registry.SetValue(root, "DSPath", "LocalGPO", RegistryValueKind.String);
                Registry.SetValue(root, "FileSysPath", "C:\\Windows\\System32\\GroupPolicy\\User", RegistryValueKind.String);
                Registry.SetValue(root, "DisplayName", "Local Group Policy", RegistryValueKind.String);
                Registry.SetValue(root, "Extensions", "[{35378EAC-683F-11D2-A89A-00C04FBBCFA2}{D02B1F73-3407-48AE-BA88-E8213C6761F1}]", RegistryValueKind.String);
                Registry.SetValue(root, "Link", "Local", RegistryValueKind.String);
                Registry.SetValue(root, "GPOName", "Local Group Policy", RegistryValueKind.String);
                Registry.SetValue(root, "GPOLink", "00000001", RegistryValueKind.DWord);
                Registry.SetValue(root, "lParam", "00000000", RegistryValueKind.DWord);

                // The extension status values are written under the same user hive, and only on
                // this first-time path.
                var gpExtensionStatusPath = string.Format("{0}\\{1}", GetCurrentUserPath(), "Software\\Microsoft\\Windows\\CurrentVersion\\Group Policy\\Status\\GPExtensions\\{35378EAC-683F-11D2-A89A-00C04FBBCFA2}");
                Registry.SetValue(gpExtensionStatusPath, "Status", "00000000", RegistryValueKind.DWord);
                Registry.SetValue(gpExtensionStatusPath, "RsopStatus", "00000000", RegistryValueKind.DWord);
                Registry.SetValue(gpExtensionStatusPath, "PrevSlowLink", "00000000", RegistryValueKind.DWord);
                Registry.SetValue(gpExtensionStatusPath, "PrevRsopLogging", "00000001", RegistryValueKind.DWord);
                Registry.SetValue(gpExtensionStatusPath, "ForceRefreshFG", "00000000", RegistryValueKind.DWord);
            }
        }

        private void InitIeRestrictions()
        {
            // Applies the IERestrictionsInit configuration ahead of every AddRule and OnLogin.
            // Logging is off while it runs, and its error text is discarded.
            canWriteLogs = false;
            ApplyRules(new LockdownRuleModel()
            {
                Keys = new List<LockdownRuleKeyModel>()
                {
                    new LockdownRuleKeyModel(){Key = LockdownKey.IERestrictionsInit}
                }
            });
            canWriteLogs = true;
        }

        /// <summary>
        /// Apply all rules of one LockdownRuleModel
        /// All registries keys will be applied (Add,Update,Delete)
        /// </summary>
        /// <param name="rule"></param>
        private string ApplyRules(LockdownRuleModel rule)
        {
            // Stays null only when the rule has no registry entries. Otherwise each RegistryMgmt
            // result is appended, and appending null to null gives an empty string, so success
            // shows as null or empty.
            string result = null;
            foreach (var key in rule.Keys)
            {
                // HKCU paths are already rewritten to the session user's hive at this point, so
                // the writes below land in that user's registry rather than under the process's
                // own HKEY_CURRENT_USER.
                var registryList = GetRegistryKeysFromConfiguration(key);
                foreach (var registry in registryList)
                {
                    result += RegistryMgmt(registry);
                }
            }
            return result;
        }

        /// <summary>
        /// RegistryManager
        /// Execute an action on a registry key
        /// </summary>
        /// <param name="key"></param>
        private string RegistryMgmt(RegistryDetails key)
        {
            // Returns the exception message for a failed action and null otherwise. Actions
            // outside the listed cases do nothing.
            string result = null;
            LogsPlugin(string.Format("RegistryMgmt() - KeyPath: {0} - KeyName: {1} - KeyValue: {2} - KeyType: {3} - KeyAction: {4}",
                key.KeyPath, key.KeyName, key.KeyValue, key.KeyType, key.Action));
            try
            {
                switch (key.Action)
                {
                    case RegistryDetailsActions.AddUpdateValue:
                        // AddUpdateValue writes the string KeyValue, while AddUpdateValueBinary
                        // writes KeyObjectValue unchanged. The second form is how backed-up values
                        // of any type are restored.
                        Registry.SetValue(key.KeyPath, key.KeyName, key.KeyValue, key.KeyType);
                        break;
                    case RegistryDetailsActions.AddUpdateValueBinary:
                        Registry.SetValue(key.KeyPath, key.KeyName, key.KeyObjectValue, key.KeyType);
                        break;
                    case RegistryDetailsActions.CreateKey:
                        // CreateKey and DeleteKey need KeyRoot set and a KeyPath relative to it.
                        key.KeyRoot.CreateSubKey(key.KeyPath);
                        break;
                    case RegistryDetailsActions.DeleteKey:
                        try
                        {
                            // A missing subtree throws and the exception is ignored, so deleting
                            // an absent key counts as success.
                            key.KeyRoot.DeleteSubKeyTree(key.KeyPath);
                        }
                        // If the subkey doesn't exist
                        catch (Exception) { /* Nothing to do */ }
                        break;
                    case RegistryDetailsActions.DeleteValue:
                        try
                        {
                            // GetRootKey strips the hive prefix from KeyPath in place. For
                            // example, "HKEY_USERS\S-1-5-21-...\Software\X" becomes
                            // "S-1-5-21-...\Software\X" under Registry.Users.
                            var path = GetRootKey(key);
                            RegistryKey subKey = path.OpenSubKey(key.KeyPath, true);
                            if (subKey != null)
                            {
                                // A missing value makes DeleteValue throw, and that is swallowed,
                                // so absent values count as removed.
                                subKey.DeleteValue(key.KeyName);
                                subKey.Close();
                            }
                        }
                        // If the value of the subkey doesn't exist
                        catch (Exception) { /* Nothing to do */}
                        break;
                    case RegistryDetailsActions.SpecialAction:
                        // Special actions carry their operation name in KeyName and their argument
                        // in KeyValue.
                        PerformSpecialAction(key);
                        break;
                }
                if (key != null && key.KeyRoot != null)
                    key.KeyRoot.Close();
            }
            catch (Exception ex)
            {
                LogsPlugin(string.Format("RegistryMgmt() - ERROR - {0}", ex.Message));
                result = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Return the root from the keypath
        /// eg. HKLM -> LocalMachine
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private RegistryKey GetRootKey(RegistryDetails key)
        {
            // An explicit KeyRoot takes precedence and leaves KeyPath untouched. Otherwise the
            // prefix selects the hive and is removed from KeyPath, which changes the caller's
            // entry. A path with none of the three prefixes yields null.
            RegistryKey result = key.KeyRoot;
            if (key.KeyRoot == null)
            {
                if (key.KeyPath.StartsWith(HKLM))
                {
                    result = Registry.LocalMachine;
                    key.KeyPath = key.KeyPath.Replace("HKEY_LOCAL_MACHINE\\", string.Empty);
                }
                else if (key.KeyPath.StartsWith(HKCU))
                {
                    result = Registry.CurrentUser;
                    key.KeyPath = key.KeyPath.Replace("HKEY_CURRENT_USER\\", string.Empty);
                }
                else if (key.KeyPath.StartsWith("HKEY_USERS"))
                {
                    result = Registry.Users;
                    key.KeyPath = key.KeyPath.Replace("HKEY_USERS\\", string.Empty);
                }
            }
            LogsPlugin(string.Format("GetRootKey result - {0}", result));
            return result;
        }

        /// <summary>
        /// Check the KeyAction to call the method configured in LockdownConfiguration
        /// </summary>
        /// <param name="key"></param>
        private void PerformSpecialAction(RegistryDetails key)
        {
            // Names not listed here are ignored. Start menu search is handled like an app block,
            // with KeyValue naming the executable.
            switch (key.KeyName)
            {
                case "USBReadOnlyEnable":
                case "USBReadOnlyDisable":
                case "USBAccessEnable":
                case "USBAccessDisable":
                    ManageUsbRestrictions(key.KeyName);
                    break;

                case "IEAllowSite":
                    ManageIESiteRestrictions(key.KeyValue, authorize: true);
                    break;
                case "IEDenySite":
                    ManageIESiteRestrictions(key.KeyValue, authorize: false);
                    break;

                case "SearchStartMenuDisable":
                case "BlockAppWin10":
                    BlockAppsRunning(key.KeyValue, false);
                    break;
                case "SearchStartMenuEnable":
                case "UnblockAppWin10":
                    BlockAppsRunning(key.KeyValue, true);
                    break;

                case "ContextMenuStartWin10Enable":
                    ManageContextMenuStartWin10(true);
                    break;
                case "ContextMenuStartWin10Disable":
                    ManageContextMenuStartWin10(false);
                    break;
            }
        }

        /// <summary>
        /// In Windows 10, get back WinX context menu from backup
        /// </summary>
        /// <param name="enable"></param>
        private void ManageContextMenuStartWin10(bool enable)
        {
            // Both folders are built from CurrentUser under C:\Users. This relies on
            // GetConnectedUser having run and on the profile folder carrying the account name.
            var folder = string.Format("C:\\Users\\{0}\\AppData\\Local\\Microsoft\\Windows\\WinX", CurrentUser);
            var folderBackup = string.Format("C:\\Users\\{0}\\AppData\\Local\\Microsoft\\Windows\\BackupWeldaTor", CurrentUser);

            // The backup folder is created on first use, so the enable branch can list it even if
            // nothing has been moved yet.
            if (!Directory.Exists(folderBackup))
            {
                Directory.CreateDirectory(folderBackup);
            }

            // Get back items from backup
            if (enable)
            {
                // Every backed-up subfolder moves back into WinX. If a folder of the same name
                // already exists there, Directory.Move throws and RegistryMgmt reports the error.
                var directories = Directory.GetDirectories(folderBackup);
                foreach (var directory in directories)
                {
                    DirectoryInfo info = new DirectoryInfo(directory);
                    var pathExe = Path.Combine(folder, info.Name);
                    LogsPlugin(string.Format("ContextMenuStartWin10Enable - Move {0} to {1}", directory, pathExe));
                    Directory.Move(directory, pathExe);
                }
            }
            // Move items to backup folder
            else
            {
                var directories = Directory.GetDirectories(folder);
                foreach (var directory in directories)
                {
                    DirectoryInfo info = new DirectoryInfo(directory);
                    var pathExe = Path.Combine(folderBackup, info.Name);

                    // Folders that already exist in the backup are left in WinX, because
                    // Directory.Move cannot overwrite an existing target.
                    if (!Directory.Exists(pathExe))
                    {
                        LogsPlugin(string.Format("ContextMenuStartWin10Disable - Move {0} to {1}", directory, pathExe));
                        Directory.Move(directory, pathExe);
                    }
                }
            }

        }

        /// <summary>
        /// Block Applications by changing lauch path in HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options
        /// </summary>
        /// <param name="appExe"></param>
        /// <param name="allowed"></param>
        private void BlockAppsRunning(string appExe, bool allowed)
        {
            // Uses Image File Execution Options. When a Debugger value exists for an executable
            // name, Windows starts the named debugger in place of that executable, so setting the
            // value keeps the app from starting.
            RegistryKey root = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Image File Execution Options", true);
            if (root != null && appExe != null)
            {
                // Cleaning for WIN10
                appExe = appExe.Replace(";", string.Empty);

                RegistryKey keyExe = root.OpenSubKey(appExe, true);
                if (keyExe == null)
                {
                    // The key is reopened after creation so a writable handle is obtained whether
                    // it was just created or already existed.
                    root.CreateSubKey(appExe);
                }

                keyExe = root.OpenSubKey(appExe, true);
                if (allowed)
                {
                    LogsPlugin(string.Format("BlockAppsRunning - Unblock {0}", appExe));
                    // Unblocking removes only Debugger, with no error if it is absent. The
                    // weldaTor marker stays until ClearBlockedAppsWin10 runs.
                    keyExe.DeleteValue("Debugger", false);
                }
                else
                {
                    LogsPlugin(string.Format("BlockAppsRunning - Block {0}", appExe));
                    keyExe.SetValue("Debugger", "fakeexe.exe");
                    // The marker lets ClearBlockedAppsWin10 tell this plugin's blocks apart from
                    // other Debugger entries.
                    keyExe.SetValue("weldaTor", "true");

                    // Copies that are already running are ended too. The process name is the part
                    // before the first dot, so "notepad.exe" matches "notepad".
                    foreach (var process in Process.GetProcessesByName(appExe.Split(new[] {'.'})[0]))
                    {
                        process.Kill();
                    }
                }
            }
        }

        /// <summary>
        /// In Windows 10, unblock application within the policy
        /// </summary>
        /// <param name="root"></param>
        private void ClearBlockedAppsWin10(RegistryKey root)
        {
            // Cleaning for WIN10
            string[] keys = root.GetSubKeyNames();
            foreach (var key in keys)
            {
                RegistryKey keyExe = root.OpenSubKey(key, true);
                var applied = (string)keyExe.GetValue("weldaTor", null);

                // Only subkeys carrying the "weldaTor" marker are cleared; others are left
                // untouched.
                if (applied == "true")
                {
                    // Both values are removed with throwOnMissingValue false, so a partly cleared
                    // key does not throw. The subkey itself is kept.
                    keyExe.DeleteValue("Debugger", false);
                    keyExe.DeleteValue("weldaTor", false);
                }
            }
        }

        #region Advanced Methods

        /// <summary>
        /// Make USB with no access or read only by using PlugUsbCommand
        /// </summary>
        /// <param name="key"></param>
        private void ManageUsbRestrictions(string keyName)
        {
            // Each call changes one setting: the read-only names set UsbStorageReadOnly, the
            // access names set DisableUsbStorage, and the other property keeps the value UsbModel
            // starts with. The command's response is not checked.
            UsbCommand plugUsbCommand = new UsbCommand() { Model = new UsbModel() };
            switch (keyName)
            {
                case "USBReadOnlyEnable":
                    plugUsbCommand.Model.UsbStorageReadOnly = true;
                    break;
                case "USBReadOnlyDisable":
                    plugUsbCommand.Model.UsbStorageReadOnly = false;
                    break;
                case "USBAccessEnable":
                    plugUsbCommand.Model.DisableUsbStorage = false;
                    break;
                case "USBAccessDisable":
                    plugUsbCommand.Model.DisableUsbStorage = true;
                    break;
            }
            context.ExecuteCommand(plugUsbCommand);
        }

        /// <summary>
        /// Manage IE sites authorization or disable using registry key
        /// HKCU/Software/Microsoft/Windows/CurrentVersion/policies/Ratings/PICSRules/.Default/0/PRPolicy
        /// "0 : site;port;url authorized: PRNumPolicy=dword:00000001 | Not authorized: PRNumPolicy=dword:00000002"
        /// "0/PRPolicy/PRPPolicyAttribute=dword:00000001
        /// "0/PRPolicy/PRPPolicySub/PRNumURLExpressions=dword:00000001
        /// "0/PRPolicy/PRPPolicySub/0/PRBUInternetPattern=dword:00000001
        /// "0/PRPolicy/PRPPolicySub/0/PRBUNonWild=dword:00000012 | should be 8 to match any port
        /// "0/PRPolicy/PRPPolicySub/0/PRBUSpecified=dword:00000031 | should not be 8 to match any port
        /// "0/PRPolicy/PRPPolicySub/0/PRBUHost=site
        /// "0/PRPolicy/PRPPolicySub/0/PRBUPort=port | should be empty to match any port
        /// "0/PRPolicy/PRPPolicySub/0/PRBUUrl=url
        /// </summary>
        /// <param name="key"></param>
        private void ManageIESiteRestrictions(string sitesList, bool authorize)
        {
            // Entries are numbered by siteCount, so empty segments between '|' separators do not
            // use up an index.
            int siteCount = 0;
            var authorization = authorize ? "00000002" : "00000001";
            if (sitesList != null)
            {
                // For example, "a.com;80;/x|b.com;;/" writes entries 0 and 1 and sets PRNumPolicy
                // to 2. Each non-empty segment must hold host;port;url, because fields 1 and 2 are
                // read without a length check.
                var tabSites = sitesList.Split(new[] { '|' });
                foreach (string site in tabSites)
                {
                    if (!string.IsNullOrEmpty(site))
                    {
                        siteCount++;
                        var siteFields = site.Split(new[] { ';' });
                        Registry.SetValue(string.Format("{0}{1}", @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings\PICSRules\.Default\0\PRPolicy\", siteCount - 1), "PRPPolicyAttribute", authorization, RegistryValueKind.DWord);
                        Registry.SetValue(string.Format(@"{0}{1}\PRPPolicySub", @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings\PICSRules\.Default\0\PRPolicy\", siteCount - 1), "PRNumURLExpressions", "00000001", RegistryValueKind.DWord);
                        Registry.SetValue(string.Format(@"{0}{1}\PRPPolicySub\0", @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings\PICSRules\.Default\0\PRPolicy\", siteCount - 1), "PRBUInternetPattern", "00000001", RegistryValueKind.DWord);
                        Registry.SetValue(string.Format(@"{0}{1}\PRPPolicySub\0", @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings\PICSRules\.Default\0\PRPolicy\", siteCount - 1), "PRBUNonWild", 0x12, RegistryValueKind.DWord);
                        Registry.SetValue(string.Format(@"{0}{1}\PRPPolicySub\0", @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings\PICSRules\.Default\0\PRPolicy\", siteCount - 1), "PRBUSpecified", 0x31, RegistryValueKind.DWord);
                        Registry.SetValue(string.Format(@"{0}{1}\PRPPolicySub\0", @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings\PICSRules\.Default\0\PRPolicy\", siteCount - 1), "PRBUHost", siteFields[0], RegistryValueKind.String);
                        Registry.SetValue(string.Format(@"{0}{1}\PRPPolicySub\0", @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings\PICSRules\.Default\0\PRPolicy\", siteCount - 1), "PRBUPort", siteFields[1], RegistryValueKind.String);
                        Registry.SetValue(string.Format(@"{0}{1}\PRPPolicySub\0", @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings\PICSRules\.Default\0\PRPolicy\", siteCount - 1), "PRBUUrl", siteFields[2], RegistryValueKind.String);
                    }
                }
            }
            // PRNumPolicy is written even for a null list, in which case it is 0. Entries with
            // higher numbers left by earlier calls stay in the registry.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings\PICSRules\.Default\0\PRPolicy\", "PRNumPolicy", siteCount, RegistryValueKind.DWord);
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Get all keys according to LockdownKey enum
        /// and replace HKEY_CURRENT_USER by the path of the currentUser
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private List<RegistryDetails> GetRegistryKeysFromConfiguration(LockdownRuleKeyModel key)
        {
            // The list returned by GetConfigurations is rewritten in place and then returned.
            var configs = LockdownConfiguration.GetConfigurations(key);

            // Search username with user id from the registry key HKEY_USERS
            // The result of username ID is used in each key with HKCU starting path
            UpdateRegistryKeyForCurrentUser(configs);

            return configs;
        }

        /// <summary>
        /// Update all HKCU keys to replace the hkcu root path by the hku one
        /// </summary>
        /// <param name="configs"></param>
        private void UpdateRegistryKeyForCurrentUser(List<RegistryDetails> configs)
        {
            // For example, "HKEY_CURRENT_USER\Software\X" becomes
            // "HKEY_USERS\S-1-5-21-...\Software\X". GetCurrentUserPath is queried again for each
            // HKCU entry.
            foreach (var key in configs)
            {
                if (key.KeyPath != null && key.KeyPath.StartsWith(HKCU))
                {
                    key.KeyPath = key.KeyPath.Replace(HKCU, GetCurrentUserPath());
                }
            }
        }

        /// <summary>
        /// Get the path of the current user (eg. HKEY_USERS\S-1-5-21-...)
        /// </summary>
        /// <returns></returns>
        private string GetCurrentUserPath()
        {
            // Returns null when no loaded hive matches.
            string result = null;
            string[] usersList = Registry.Users.GetSubKeyNames();
            foreach (var user in usersList)
            {
                // Only account SIDs starting with S-1-5-21 are considered, and the separate
                // _Classes hives are skipped.
                if (user.StartsWith("S-1-5-21", StringComparison.OrdinalIgnoreCase) && !user.EndsWith("_Classes"))
                {
                    // USERNAME and USERDOMAIN are read from Volatile Environment; hives without
                    // that subkey are skipped.
                    var userKey = Registry.Users.OpenSubKey(string.Format("{0}\\Volatile Environment", user));
                    if (userKey != null)
                    {
                        string username = (string)userKey.GetValue("USERNAME");
                        string userdomain = (string)userKey.GetValue("USERDOMAIN");

                        LogsPlugin(string.Format("username: {0}, domain: {1}", username, userdomain));
                        LogsPlugin(string.Format("CurrentUser: {0}, CurrentDomain: {1}", CurrentUser, CurrentDomain));
                        // The comparison is exact, case included, against the values
                        // GetConnectedUser stored. The first matching hive wins.
                        if (username == CurrentUser && userdomain == CurrentDomain)
                        {
                            result = string.Format("{0}\\{1}", "HKEY_USERS", user);
                            break;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Write file in the plugin Rules folder
        /// </summary>
        /// <param name="rule"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private string CreateRuleFile(LockdownRuleModel rule, string parameters)
        {
            string result = null;
            try
            {
                // Create Rules folder if not exist
                string ruleFolder = GetLockdownRulesFolder();

                // For example, rule.Name "Office" gives Rules\Office.lck, the same file DeleteRule
                // removes when given "Office".
                string ruleFile = string.Format("{0}{1}{2}.lck", ruleFolder, Path.DirectorySeparatorChar, rule.Name);
                if (!IsInsideFolder(ruleFolder, ruleFile))
                {
                    throw new ArgumentException(string.Format("Invalid rule name: {0}", rule.Name));
                }
                // An existing file with the same name is replaced, so sending a rule again updates
                // it.
                if (File.Exists(ruleFile))
                {
                    File.Delete(ruleFile);
                }
                using (StreamWriter file = File.CreateText(ruleFile))
                {
                    // The JSON text as received is stored, not a re-serialisation of rule, so
                    // OnLogin replays exactly what was sent.
                    file.Write(parameters);
                }
            }
            catch (Exception ex)
            {
                result = ex.Message;
                LogsPlugin(string.Format("CreateRuleFile() - ERROR - {0}", ex.Message));
            }
            return result;
        }

        /// <summary>
        /// Check that a file path resolves to a location inside the given folder
        /// </summary>
        private static bool IsInsideFolder(string folder, string file)
        {
            // Path.GetFullPath resolves ".." segments, and the trailing separator makes the prefix
            // test stop at folder boundaries. With base "C:\P\Rules\", "C:\P\Rules\a.lck" passes,
            // while "C:\P\RulesOld\a.lck" and "C:\P\a.lck" fail. Case is ignored.
            string baseFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(file).StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Get application folder
        /// </summary>
        /// <returns></returns>
        private string GetLockdownRulesFolder()
        {
            // Creates Rules next to the plugin assembly whenever it is missing, on every call, so
            // callers can write into it directly.
            string root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string ruleFolder = string.Format("{0}{1}{2}", root, Path.DirectorySeparatorChar, "Rules");
            if (!Directory.Exists(ruleFolder))
            {
                Directory.CreateDirectory(ruleFolder);
            }
            return ruleFolder;
        }

        /// <summary>
        /// Get connected user through a helper exe using AD methods (QWINSTA hasn't launch in service mode)
        /// </summary>
        /// <returns></returns>
        private string GetConnectedUser(ref bool isLocalAccount)
        {
            // Returns an empty string when the helper fails, returns no output, or gives a name
            // without a backslash. Errors are logged, not thrown.
            var result = string.Empty;

            try
            {
                var userFull = "";
                CommandResponse response = new CommandResponse() { ResponseValue = new ModelError() };
                // Same helper as the group lookup, called with "GetUser" instead of a user name.
                string path = Assembly.GetExecutingAssembly().Location.Replace("weldaTor.dll", "GetADGroups.exe");
                LogsPlugin(string.Format("Path for ADGroups.exe: {0}", path));

                int iteration = 0;
                // If no connexion, try to get users 16 times, every 10 seconds
                while (response.ResponseValue is ModelError && iteration < 16)
                {
                    response = context.ExecuteCommand(new LaunchCmdTrayCommand
                    {
                        Model = new LaunchCmdModel()
                        {
                            Path = "\"" + path + "\"",
                            Timeout = 3000,
                            Parameters = "GetUser"
                        }
                    });
                    iteration++;
                    // Retries while the tray answers with a ModelError, up to 16 tries with a
                    // 10-second pause after each one, including the last.
                    Thread.Sleep(10000);
                }

                var launchCmdModel = response.ResponseValue as LaunchCmdModel;
                if (launchCmdModel != null)
                {
                    IList<byte[]> output = launchCmdModel.Output;
                    if (output.Count > 0)
                        userFull = System.Console.OutputEncoding.GetString(output[0]);
                    else
                        throw new Exception("Error during retrieving the current user name  - No result from GetADGroups.exe");
                }
                else
                {
                    var resultError = response.ResponseValue as ModelError;
                    string error = string.Format("{0} : {1}",
                        resultError != null ? resultError.MessageNumber.ToString() : "no error code",
                        resultError != null ? resultError.Message : "no error message");
                    throw new Exception(string.Format("Error during retrieving the current user name  - Make sure that the tray is started - {0}", error));
                }

                LogsPlugin(string.Format("GetConnectedUser() - UserFull: {0}", userFull));
                // split the user to rebuild the userFull without the machineName
                var userParts = userFull.Split(new[] { '\\' });
                // With machine name "PC01", "pc01\jdoe" gives "jdoe" and marks a local account,
                // because the comparison ignores case. "CORP\jdoe" is returned whole as a domain
                // account.
                if (userParts.Length > 1)
                {
                    var userName = userParts[1];
                    var domainName = userParts[0];

                    /*
                     * If the domain is equals to computer name, user is local
                     * else user is external
                     */
                    if (domainName.ToLower() == context.AgentInfo.MachineName.ToLower())
                    {
                        result = userName;
                        isLocalAccount = true;
                    }
                    else
                    {
                        result = userFull;
                    }
                    LogsPlugin(string.Format("GetConnectedUser() - MachineName: {0}", context.AgentInfo.MachineName));
                    LogsPlugin(string.Format("GetConnectedUser() - User connected: {0}\\{1}", domainName, userName));

                    // Both are stored for local and domain accounts alike, overwriting the values
                    // from any earlier call.
                    CurrentDomain = domainName;
                    CurrentUser = userName;
                }
            }
            catch (Exception ex)
            {
                LogsPlugin(string.Format("GetConnectedUser() - ERROR - {0}", ex.Message));
            }
            LogsPlugin(string.Format("GetConnectedUser() - result: {0}", result));
            return result;

        }

        /// <summary>
        /// Logs out in the agent bin folder
        /// </summary>
        /// <param name="message"></param>
        private void LogsPlugin(string message)
        {
            // Logs are written two levels above Plugins\weldaTor, into bin\Log.weldaTor.xml.
            // Nothing is written while canWriteLogs is false.
            string logsFolder = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)));
            // Each call opens the file in append mode, writes one line prefixed with the local
            // time, and closes it. A write failure throws to the caller, including when LogsPlugin
            // is called from inside a catch block.
            if (canWriteLogs)
            {
                using (StreamWriter writer = new StreamWriter(
                Path.Combine(logsFolder, "bin", "Log.weldaTor.xml"), true))
                {
                    writer.WriteLine("{0} - {1}", DateTime.Now, message);

                }
            }
        }


        #endregion

    }
}
