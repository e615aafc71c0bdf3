using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Miletia.Adapter.Common.Utils;
using Miletia.Common.Logging;

namespace Miletia.Common.Windows
{
    public static class UtilsShell
    {
        private static readonly ILogger _logger = Logger.GetLogger(typeof (UtilsShell));

        public static bool SetShellValue(string newShell)
        {
            var status = false;
            try
            {
                var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon", true);
                if (key != null)
                {
                    _logger.Info("SetShellValue() - Change Shell to: {0}", newShell);
                    key.SetValue("Shell", newShell);
                    status = true;
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
            return status;
        }

        public static string GetShellValue()
        {
            var shellValue = string.Empty;
            try
            {
                var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon", false);
                if (key != null)
                {
                    shellValue = key.GetValue("Shell").ToString();
                    _logger.Info("GetShellValue() - Current Shell is: {0}", shellValue);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
            return shellValue;
        }

        public static void ApplySavedShell(string folderOfParam = "")
        {
            try
            {
                var state = ShellUtils.GetSavedShell(folderOfParam);
                if (state != null)
                {
                    var defaultShell = state.DefaultShell;
                    string shellValue;
                    if (defaultShell != null && !string.IsNullOrEmpty(defaultShell))
                    {
                        _logger.Debug("Find default shell on AutologonState.xml : {0}", defaultShell);
                        shellValue = defaultShell;
                    }
                    else
                    {
                        shellValue = "explorer.exe";
                    }
                    SetShellValue(shellValue);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        public static bool StartCurrentShell()
        {
            var status = false;
            try
            {
                var process = new Process();
                var shellValue = GetShellValue();
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = shellValue
                };
                _logger.Info("StartCurrentShell() - Start current shell: {0}", shellValue);
                status = process.Start();
                process.WaitForExit(30000);
                process.Close();
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
            return status;
        }

        public static void AddFullControlOnRegistryKey()
        {
            var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon", true);
            var acl = key.GetAccessControl();
            var accessRule = new RegistryAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                RegistryRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow);
            acl.AddAccessRule(accessRule);
            key.SetAccessControl(acl);
            key.Close();
        }

        public static void RemoveFullControlOnRegistryKey()
        {
            var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon", true);
            var acl = key.GetAccessControl();
            var accessRule = new RegistryAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                RegistryRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow);
            acl.RemoveAccessRule(accessRule);
            key.SetAccessControl(acl);
            key.Close();
        }

        public static Process GetShellProcess(uint sessionId)
        {
            Process currentShellProcess = null;
            try
            {
                var currentShell = GetShellValue();
                var fileName = FindFileName(currentShell);

                if (!string.IsNullOrEmpty(fileName))
                    currentShellProcess =
                        Process.GetProcessesByName(fileName).FirstOrDefault(x => x.SessionId == sessionId);
                else
                    _logger.Error("Filename not found from path: " + currentShell);
            }
            catch (Exception e)
            {
                _logger.Error(string.Format("Unable to retrieve the current shell process for session {0}", sessionId),
                    e);
            }
            return currentShellProcess;
        }

        private static string FindFileName(string fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath))
                throw new ArgumentNullException(nameof(fullPath), "Empty full path");
            
            _logger.Debug("Find file name from full path: " + fullPath);
            //on shell value, could it have parameters after file path.
            //Regex: a whitespace followed by """ or "/" or "-"
            var splittedItems = Regex.Split(fullPath, @"(?=\s(""|\/|\-))");
            var noParams = splittedItems.FirstOrDefault();
            //if full path is inside " ","" are removed
            if (!string.IsNullOrWhiteSpace(noParams) && noParams.StartsWith("\"") && noParams.EndsWith("\""))
                noParams = noParams.Substring(1, noParams.Length - 2);

            if (string.IsNullOrEmpty(noParams))
                return null;
            
            var fileName = Path.GetFileNameWithoutExtension(new FileInfo(noParams).Name);
            _logger.Debug("File name found: " + fileName);
            return fileName;
        }
    }
}
