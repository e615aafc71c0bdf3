/*
 * Uninstalls an inventoried application by finding its entry under the machine-wide Uninstall
 * registry keys, in both the native and WOW6432Node views, picking a command from that entry and
 * running it through the agent executor. TryRegUninstallCommand takes an opened key, such as one
 * returned by FindUninstallKeysFromRegistry. MSI products are removed with msiexec /X and their
 * product GUID. Other uninstallers get a silent flag from the registry's quiet string, from the
 * model's UninstallParameter, or by inference from the command line. After a zero exit code the
 * class polls the registry until the entry disappears or a timeout passes, returning the model on
 * success or a ModelError otherwise.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Miletia.Common.Agent;
using Miletia.Common.Commands.ApplicationConfiguration;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.ApplicationConfiguration;
using Miletia.Common.Models.Inventory;
using Miletia.Common.Windows;

namespace Miletia.Adapter.Windows.ApplicationConfiguration
{
    /// <summary>
    /// The only instance state is the executor and constant settings, so calls do not affect each
    /// other; each call blocks its thread while the command runs and during polling.
    /// </summary>
    internal class UninstallApplicationManager
    {
        /// <summary>
        /// At 3000 ms per poll and a 300000 ms limit, the registry is checked at most 100 times,
        /// and the first check happens only after the first sleep.
        /// </summary>
        private const int UninstallCheckPollIntervalMs = 3000;
        private const int UninstallCheckTimeoutMs = 300000; // 5 minutes

        private IExecutor AgentService { get; set; }
        /// <summary>
        /// This limit on the uninstall process applies before polling starts, so one call can block
        /// for about 25 minutes in total.
        /// </summary>
        private readonly int uninstallcmdTimeout = 1200000; // 20 min
        private readonly string msiExec = "msiexec.exe";
        /// <summary>
        /// Values keep their case because they are passed as the uninstaller's parameters exactly
        /// as written: "/S" for the NSIS-style names and "/s" for setup.exe and isunist.exe.
        /// </summary>
        private static readonly Dictionary<string, string> KnownSilentFlags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "uninstall.exe", "/S" },
            { "uninst.exe", "/S" },
            { "uninstaller.exe", "/S" },
            { "isunist.exe", "/s" },
            { "setup.exe", "/s" }
        };

        public UninstallApplicationManager(IExecutor agentService)
        {
            this.AgentService = agentService;
        }

        /// <summary>
        /// Each round reruns the full registry search using the model's name, and success means no
        /// entry in either view still cleans to that name. For example, an uninstaller that removes
        /// its key after 7 s is detected on the third check, at elapsed 9000. On success the same
        /// model is updated and returned.
        /// </summary>
        private IModel CheckThatUninstallIsSuccessfull(ApplicationsModel model)
        {
            int elapsed = 0;
            while (elapsed < UninstallCheckTimeoutMs)
            {
                Thread.Sleep(UninstallCheckPollIntervalMs);
                elapsed += UninstallCheckPollIntervalMs;

                List<RegistryKey> stillInstalled = FindUninstallKeysFromRegistry(model);
                bool stillFound = stillInstalled.Count > 0;
                // The search returns open handles that this method owns. They are closed at once
                // because only the count matters here.
                foreach (var regKey in stillInstalled)
                {
                    regKey?.Close();
                }

                if (!stillFound)
                {
                    model.Message = "The application was uninstalled successfully.";
                    model.MessageNumber = 3158025;
                    Logger.GetLogger(this).Info(model.Message);
                    return model;
                }

                Logger.GetLogger(this).Debug("Application still found in registry after {0}ms, retrying...", elapsed);
            }

            // This point is reached after 100 polls that all still found the entry.
            string msg = "The uninstall command was launched successfully, but the application was not uninstalled.";
            Logger.GetLogger(this).Error(msg);
            return new ModelError
            {
                Message = msg,
                MessageNumber = 3158032,
            };
        }

        /// <summary>
        /// Returns open RegistryKey handles that the caller must close. The list is empty when
        /// neither Uninstall folder exists or nothing matches, and it may hold one entry from each
        /// view for the same product.
        /// </summary>
        public List<RegistryKey> FindUninstallKeysFromRegistry(ApplicationsModel model)
        {
            var res = new List<RegistryKey>();

            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
            if (key != null)
            {
                res.AddRange(FindAppKeysFromUninstallFolder(key, model));
                // Only the parent folder handle is closed here; the matching subkey handles opened
                // from it stay in the result list.
                key.Close();
            }

            key = Registry.LocalMachine.OpenSubKey(@"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
            if (key != null)
            {
                res.AddRange(FindAppKeysFromUninstallFolder(key, model));
                key.Close();
            }
            return res;
        }

        /// <summary>
        /// A subkey matches only when its cleaned DisplayName equals model.Name exactly, using an
        /// ordinal, case-sensitive comparison. Every subkey without a name or without a match is
        /// closed before moving on, so only matching handles leave this method.
        /// </summary>
        private List<RegistryKey> FindAppKeysFromUninstallFolder(RegistryKey key, ApplicationsModel model)
        {
            var res = new List<RegistryKey>();
            if (key == null)
            {
                return res;
            }

            foreach (string subKeyName in key.GetSubKeyNames())
            {
                Logger.GetLogger(this).Debug("Try to open sub key : {0}", subKeyName);
                RegistryKey appSubKey = key.OpenSubKey(subKeyName);
                if (appSubKey == null)
                {
                    continue;
                }

                // Look for application name and version
                // https://technet.microsoft.com/en-us/library/dd764975.aspx
                var displayName = appSubKey.GetValue("DisplayName") as string;
                if (string.IsNullOrEmpty(displayName))
                {
                    appSubKey.Close();
                    continue;
                }

                // A missing DisplayVersion becomes empty so the candidate is a complete model for
                // cleaning; the comparison below looks only at Name.
                var displayVersion = appSubKey.GetValue("DisplayVersion") as string ?? string.Empty;

                var candidate = new ApplicationsModel
                {
                    Name = displayName,
                    Version = displayVersion
                };

                // Clean the candidate name the same way the inventory does
                UtilsWMI.CleanDisplayName(candidate);

                // candidate.Name has already been rewritten by the cleaning step, so this compares
                // cleaned names rather than raw registry names.
                if (candidate.Name == model.Name)
                {
                    Logger.GetLogger(this).Debug(
                        "Matched registry entry '{0}' (version: '{1}') via cleaned display name '{2}'",
                        displayName, displayVersion, candidate.Name);
                    // This handle is deliberately left open and passed to the caller.
                    res.Add(appSubKey);
                    continue;
                }

                appSubKey.Close();
            }
            return res;
        }

        /// <summary>
        /// QuietUninstallString takes precedence over UninstallString, and a null key gives the
        /// same error as missing values. Any command containing "msiexec.exe" anywhere, ignoring
        /// case, goes the MSI route. Otherwise the method passes on whether the quiet string was
        /// used, so no extra flags are added to it.
        /// </summary>
        public IModel TryRegUninstallCommand(ApplicationsModel model, RegistryKey appRegKey)
        {
            string quietUninstallString = appRegKey?.GetValue("QuietUninstallString") as string;
            string uninstallString = quietUninstallString ??
                                     appRegKey?.GetValue("UninstallString") as string;

            if (string.IsNullOrEmpty(uninstallString))
            {
                string msg = "The application cannot be uninstalled, the uninstallation program is not defined in the registry.";
                Logger.GetLogger(this).Error(msg);
                return new ModelError
                {
                    Message = msg,
                    MessageNumber = 3158021
                };
            }

            // For example, "MsiExec.exe /X{...}" takes this path because the search ignores case.
            if (uninstallString.IndexOf(msiExec, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return TryMsiExecUninstall(model, uninstallString);
            }


            // custom uninstallation 
            return TryApplicationCustomUninstall(model, uninstallString, quietUninstallString != null);
        }

        /// <summary>
        /// Parameters are chosen in a fixed order. A quiet string from the registry is run with no
        /// added parameters as ScriptType.Command. Failing that, the operator's UninstallParameter
        /// is used, then an inferred flag, and both of these run as ScriptType.Uninstall. If none
        /// applies, the method fails without launching anything.
        /// </summary>
        private IModel TryApplicationCustomUninstall(ApplicationsModel model, string uninstallString, bool quietModeFoundInRegistry)
        {
            IModel response;
            string uninstallParameters;

            if (quietModeFoundInRegistry)
            {
                uninstallParameters = string.Empty;
            }
            else if (!string.IsNullOrEmpty(model.UninstallParameter))
            {
                uninstallParameters = model.UninstallParameter;
            }
            else
            {
                string inferredFlag = TryInferSilentFlag(uninstallString);
                if (inferredFlag != null)
                {
                    Logger.GetLogger(this).Info(
                        "Inferred silent flag '{0}' for uninstaller: {1}", inferredFlag, uninstallString);
                    uninstallParameters = inferredFlag;
                }
                else
                {
                    string msg = "Cannot uninstall silently: the uninstaller type is not recognized and no silent flag could be inferred. Set an uninstall parameter manually. [{0}]";
                    Logger.GetLogger(this).Warn(msg, uninstallString);
                    return new ModelError
                    {
                        Message = msg,
                        MessageNumber = 3158033,
                        MessageParams = new[] { uninstallString }
                    };
                }
            }

            // Path carries the full registry string, including any arguments it already has, while
            // Parameters holds only the chosen flag or parameter text.
            LaunchCmdModel cmd = new LaunchCmdModel
            {
                Path = uninstallString,
                Parameters = uninstallParameters,
                Timeout = this.uninstallcmdTimeout,
                Type = quietModeFoundInRegistry ? ScriptType.Command : ScriptType.Uninstall,
            };
            // A response that is missing or is not a LaunchCmdModel counts as a failure, the same
            // as a nonzero exit code.
            LaunchCmdModel launchCmdModel = this.AgentService.ExecuteCommand(new LaunchCmdCommand { Model = cmd }).ResponseValue as LaunchCmdModel;

            // Exit code 0 only starts verification; the registry poll decides the final result.
            if (launchCmdModel != null && launchCmdModel.ExitCode == 0)
            {
                Logger.GetLogger(this).Info("Uninstall command was successfully executed !");
                response = this.CheckThatUninstallIsSuccessfull(model);
            }
            else
            {
                // Trim drops the trailing space when the parameters are empty, as in the
                // quiet-string case, so the message shows just the registry command.
                string command = string.Format("{0} {1}", uninstallString, uninstallParameters).Trim();
                string msg = "The unattended uninstall failed. The following command was used to try to uninstall your application. [{0}]";

                response = new ModelError
                {
                    Message = msg,
                    MessageNumber = 3158024,
                    MessageParams = new[] { command }
                };
                Logger.GetLogger(this).Warn(response.Message, command);
            }
            return response;
        }

        /// <summary>
        /// Inference tries the argument patterns first, then an exact executable-name lookup, then
        /// a file-name suffix test. The first one that succeeds wins, and null means no flag was
        /// found.
        /// </summary>
        private string TryInferSilentFlag(string uninstallString)
        {
            // First: scan uninstall string arguments for installer-specific parameter patterns
            string flagFromArgs = TryInferSilentFlagFromArguments(uninstallString);
            if (flagFromArgs != null)
            {
                return flagFromArgs;
            }

            string exeName = ExtractExeNameFromUninstallString(uninstallString);
            if (exeName != null)
            {
                if (KnownSilentFlags.TryGetValue(exeName, out string flag))
                {
                    Logger.GetLogger(this).Debug(
                        "Detected known uninstaller: {0}, injecting {1}", exeName, flag);
                    return flag;
                }

                // Generic NSIS heuristic: any executable whose filename ends with uninstall/uninst/uninstaller
                if (Regex.IsMatch(exeName, @"(uninstall|uninstaller|uninst)\.exe$", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100)))
                {
                    Logger.GetLogger(this).Debug(
                        "Detected likely NSIS uninstaller by suffix: {0}, injecting /S", exeName);
                    return "/S";
                }
            }

            // When nothing is found, the name is logged if one was extracted, otherwise the whole
            // string.
            Logger.GetLogger(this).Debug(
                "No known silent flag for uninstaller: {0}", exeName ?? uninstallString);
            return null;
        }

        /// <summary>
        /// Patterns are checked in order and the first match decides the flag. For example,
        /// "uninst.exe _?=C:\App" yields "/S", and "\"C:\App\Setup.exe\" /uninstall" yields "/quiet
        /// /norestart".
        /// </summary>
        private string TryInferSilentFlagFromArguments(string uninstallString)
        {
            if (string.IsNullOrWhiteSpace(uninstallString))
            {
                return null;
            }

            // NSIS: _?= parameter is characteristic of NSIS-generated uninstallers
            if (Regex.IsMatch(uninstallString, @"_\?=", RegexOptions.None, TimeSpan.FromMilliseconds(100)))
            {
                Logger.GetLogger(this).Debug("Detected NSIS via parameter pattern (_?=) in: {0}", uninstallString);
                return "/S";
            }

            // WiX Burn: /uninstall flag (case-insensitive); lookbehind/lookahead prevent
            // matching /uninstall as a path segment inside a file path (e.g. C:\Tools\uninstall.exe)
            if (Regex.IsMatch(uninstallString, @"(?<!\w)/uninstall(?!\w)", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100)))
            {
                // The lookbehind is why "C:/Tools/uninstall.exe" does not match: its slash follows
                // the word character 's'. A separate " /uninstall" argument does match.
                Logger.GetLogger(this).Debug("Detected WiX Burn via parameter pattern (/uninstall) in: {0}", uninstallString);
                return "/quiet /norestart";
            }

            // InstallShield: /uninst flag (case-insensitive), bounded to avoid /uninstall segments
            if (Regex.IsMatch(uninstallString, @"(?<!\w)/uninst(?!\w)", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100)))
            {
                // The lookahead means "/uninstall" never reaches this branch, because the letter
                // after "/uninst" is a word character.
                Logger.GetLogger(this).Debug("Detected InstallShield via parameter pattern (/uninst) in: {0}", uninstallString);
                return "/s";
            }

            // Advanced Installer: --uninstall parameter (space or end-of-string bounded)
            if (Regex.IsMatch(uninstallString, @"--uninstall(?:\s|$)", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100)))
            {
                // The match needs whitespace or the end of the string after it, so a form like
                // "--uninstall=x" is not recognized.
                Logger.GetLogger(this).Debug("Detected Advanced Installer via parameter pattern (--uninstall) in: {0}", uninstallString);
                return "--quiet";
            }

            return null;
        }

        /// <summary>
        /// Returns the lowercased file name of the leading executable, or null. A quoted path must
        /// end in .exe inside the quotes. An unquoted path takes the shortest prefix ending in
        /// ".exe" that is followed by whitespace or the end of the string. For example, "C:\Program
        /// Files\App\Setup.exe /x" gives "setup.exe".
        /// </summary>
        private string ExtractExeNameFromUninstallString(string uninstallString)
        {
            if (string.IsNullOrWhiteSpace(uninstallString))
            {
                return null;
            }

            try
            {
                string trimmed = uninstallString.Trim();

                // Handle quoted path: "C:\Program Files\...\setup.exe" /args
                var quotedMatch = Regex.Match(trimmed, @"^""([^""]+\.exe)""", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100));
                if (quotedMatch.Success)
                {
                    return Path.GetFileName(quotedMatch.Groups[1].Value).ToLowerInvariant();
                }

                // Handle unquoted path: C:\path\setup.exe /args or just uninstall.exe /args
                var unquotedMatch = Regex.Match(trimmed, @"^(.+?\.exe)(?:\s|$)", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100));
                if (unquotedMatch.Success)
                {
                    return Path.GetFileName(unquotedMatch.Groups[1].Value).ToLowerInvariant();
                }
            }
            catch (Exception ex)
            {
                // Any failure here, such as a regex timeout, leads to null, so inference falls
                // back to the no-flag result.
                Logger.GetLogger(this).Error("Failed to extract executable name from uninstall string: {0}", uninstallString, ex);
            }

            return null;
        }

        /// <summary>
        /// Only the first brace-enclosed value in the string is used, and any /I or /X switch in
        /// the registry command is ignored. The product is always removed with /X, /quiet and /qn.
        /// For example, "MsiExec.exe /I{...}" becomes msiexec.exe with " /X {...} /quiet /qn".
        /// </summary>
        private IModel TryMsiExecUninstall(ApplicationsModel model, string uninstallString)
        {
            IModel response;

            // Extract the GUID from the uninstall string
            // Pattern: \{([^}]*)\} — matches {GUID} and captures the GUID value inside the braces
            var uninstallStringMatch = Regex.Match(uninstallString, @"\{([^}]*)\}");

            if (!uninstallStringMatch.Success)
            {
                string msg = "The MSI uninstall failed: no valid GUID could be extracted from the uninstall string. [{0}]";
                Logger.GetLogger(this).Error(msg, uninstallString);
                return new ModelError
                {
                    Message = msg,
                    MessageNumber = 3158023,
                    MessageParams = new[] { uninstallString }
                };
            }

            // Group 1 contains the GUID without braces (braces are consumed by the match),
            // so we must re-add them to form valid MSI argument syntax
            string extractedGuid = "{" + uninstallStringMatch.Groups[1].Value + "}";


            LaunchCmdModel cmd = new LaunchCmdModel
            {
                Path = this.msiExec,
                Parameters = string.Format(" /X {0} /quiet /qn", extractedGuid),
                Timeout = this.uninstallcmdTimeout,
                Type = ScriptType.Uninstall,
            };
            // msiexec.exe is given without a directory, so the executor has to resolve it.
            LaunchCmdModel launchCmdModel = this.AgentService.ExecuteCommand(new LaunchCmdCommand { Model = cmd }).ResponseValue as LaunchCmdModel;

            if (launchCmdModel != null && launchCmdModel.ExitCode == 0)
            {
                Logger.GetLogger(this).Info("Uninstall command was successfully executed !");
                // As with custom uninstallers, exit code 0 leads to registry polling rather than
                // immediate success.
                response = this.CheckThatUninstallIsSuccessfull(model);
            }
            else
            {
                // The message parameter is the registry's uninstall string, not the msiexec
                // command line that was run.
                string msg = "The msiExec unattended uninstall failed. The following command should help you to uninstall your application. [{0}]";
                response = new ModelError
                {
                    Message = msg,
                    MessageNumber = 3158022,
                    MessageParams = new[] { uninstallString }
                };
                Logger.GetLogger(this).Warn(response.Message);
            }
            return response;
        }
    }
}
