/*
 * Drives the Windows Unified Write Filter in two ways. Changes go through uwfmgr.exe command lines
 * that are built here, run by the injected executor as CMD commands, and then passed through
 * CheckResponse so that error text in the tool's output becomes an error model. Reads go to WMI
 * classes in the root\standardcimv2\embedded namespace. They either collect one property across
 * all instances or invoke a method on each instance. Several UWF classes expose one instance per
 * session, so readers split results by the CurrentSession flag into current-session and
 * next-session values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Text;
using Miletia.Adapter.Common;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands.ApplicationConfiguration;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.ApplicationConfiguration;
using Miletia.Common.Models.WriteFilter;
using Miletia.Common.Utils;

namespace Miletia.Adapter.Windows.WriteFilter
{
    public class UwfManager : IUwfConnector
    {

        #region Attributes

        /// <summary>
        /// Run by path alone, so resolving the executable is left to the executor and its
        /// environment.
        /// </summary>
        private const string uwfMgr = "uwfmgr.exe";
        /// <summary>
        /// Passed as the Timeout of every uwfmgr command this class launches.
        /// </summary>
        private const int timeout = 120000;
        /// <summary>
        /// Only LaunchUwfFilterCmd uses this. Every command method therefore needs a non-null
        /// executor, while the WMI readers work without one.
        /// </summary>
        private IExecutor agentService;

        #endregion

        public UwfManager(IExecutor agentService = null)
        {
            this.agentService = agentService;
        }
        #region Public methods

        public CommandResponse AddExclusion(string exclusionPath)
        {
            // Quotes are stripped from the path so it stays a single quoted argument.
            // CheckResponse then turns any "Error:" output into an error model.
            var parameters = $"File Add-Exclusion \"{SanitizeQuotedArgument(exclusionPath)}\"";
            var commandResult = LaunchUwfFilterCmd(parameters);
            commandResult.ResponseValue = CheckResponse(commandResult.ResponseValue);
            return commandResult;
        }

        public CommandResponse CommitFile(string filePath)
        {
            var parameters = $"File Commit \"{SanitizeQuotedArgument(filePath)}\"";
            var commandResult = LaunchUwfFilterCmd(parameters);
            commandResult.ResponseValue = CheckResponse(commandResult.ResponseValue);
            return commandResult;
        }

        public CommandResponse DisableFilter()
        {
            var parameters = "filter Disable";
            var commandResult = LaunchUwfFilterCmd(parameters);
            commandResult.ResponseValue = CheckResponse(commandResult.ResponseValue);
            return commandResult;
        }

        public CommandResponse EnableFilter()
        {
            var parameters = "filter Enable";
            var commandResult = LaunchUwfFilterCmd(parameters);
            commandResult.ResponseValue = CheckResponse(commandResult.ResponseValue);
            return commandResult;
        }

        /// <summary>
        /// Each matching UWF_Volume instance is asked for its exclusions. Its CurrentSession flag
        /// decides which list they go into. Example: drive "c:" with FileName "\Temp" is added as
        /// "C:\Temp".
        /// </summary>
        public WriteFilterExclusions GetFileExclusions(string driveLetter)
        {
            var wfExclusions = new WriteFilterExclusions();
            var uwfVolume = GetWmiUwfObjects("UWF_Volume", "DriveLetter", driveLetter);
            // A null collection means the WMI query failed (already logged), and the result is
            // then two empty lists.
            if (uwfVolume != null)
            {
                foreach (ManagementObject uwvVolumeItem in uwfVolume)
                {
                    var currentSession = (bool)uwvVolumeItem.GetPropertyValue("CurrentSession");
                    var uwfMethodResult = ExecuteWmiUWfMethod(uwvVolumeItem, "GetExclusions");
                    // A method result without an ExcludedFiles array is skipped rather than
                    // treated as an error.
                    var exclusions = uwfMethodResult.GetPropertyValue("ExcludedFiles") as ManagementBaseObject[];
                    if (exclusions != null)
                    {
                        foreach (ManagementBaseObject exclusionItem in exclusions)
                        {
                            var fileName = exclusionItem.GetPropertyValue("FileName");
                            var exclusionName = $"{driveLetter.ToUpper()}{fileName}";
                            if (currentSession)
                            {
                                wfExclusions.CurrentSession.Add(exclusionName);
                            }
                            else
                            {
                                wfExclusions.NextSession.Add(exclusionName);
                            }
                        }
                    }
                }
            }
            return wfExclusions;
        }

        /// <summary>
        /// Only the first UWF_Overlay instance is queried. Both paths out of the loop break after
        /// it.
        /// </summary>
        public IList<string> GetFilesCache(string volume)
        {
            var cacheFiles = new List<string>();
            var overlayItems = GetWmiUwfObjects("UWF_Overlay");
            if (overlayItems != null)
            {
                foreach (ManagementObject overlayItem in overlayItems)
                {
                    // The volume string is handed to the WMI method unchanged. The uppercased form
                    // is used only as the prefix of the returned names.
                    var parameters = new Dictionary<string, string> { { "Volume", volume } };
                    var wmiOverlayFilesResult = ExecuteWmiUWfMethod(overlayItem, "GetOverlayFiles", parameters);
                    if (wmiOverlayFilesResult == null)
                    {
                        break;
                    }
                    // If the method returns no OverlayFiles array, an empty array stands in so the
                    // loop runs zero times.
                    foreach (ManagementBaseObject file in (ManagementBaseObject[])wmiOverlayFilesResult.GetPropertyValue("OverlayFiles") ?? new ManagementBaseObject[0])
                    {
                        cacheFiles.Add($"{volume.ToUpper()}{file.GetPropertyValue("FileName")}");
                    }
                    break;
                }
            }

            return cacheFiles;
        }

        /// <summary>
        /// A volume that has both session instances appears once, in whichever list matches the
        /// requested flag.
        /// </summary>
        public IList<string> GetVolumeList(bool currentSession)
        {
            var uwfVolumes = GetWmiUwfObjects("UWF_Volume");
            IList<string> names = new List<string>();
            if (uwfVolumes != null)
            {
                foreach (ManagementObject uwfVolumeItem in uwfVolumes)
                {
                    if ((bool)uwfVolumeItem.GetPropertyValue("CurrentSession") == currentSession)
                    {
                        names.Add(uwfVolumeItem.GetPropertyValue("DriveLetter").ToString());
                    }
                }
            }
            return names;
        }

        /// <summary>
        /// Collects the field from every instance of the class and returns the one at
        /// valuePosition. It returns null when the query failed or when fewer than valuePosition +
        /// 1 instances exist.
        /// </summary>
        private object GetFieldValue(string wmiClass, string fieldName, int valuePosition = 0)
        {
            object value = null;
            var valuesList = GetWmiUwfField(wmiClass, fieldName);
            if (valuesList != null && valuesList.Count > valuePosition)
            {
                value = valuesList[valuePosition];
            }
            return value;
        }

        /// <summary>
        /// The WMI value is read as text and parsed. A missing instance or an unparseable value
        /// both leave false.
        /// </summary>
        public bool IsFilterCurrentSessionEnabled()
        {
            bool result = false;
            var value = GetFieldValue("UWF_Filter", "CurrentEnabled");
            if (value != null)
            {
                bool.TryParse(value.ToString(), out result);
            }

            return result;
        }

        public bool IsFilterNextSessionEnabled()
        {
            bool result = false;
            var value = GetFieldValue("UWF_Filter", "NextEnabled");
            if (value != null)
            {
                bool.TryParse(value.ToString(), out result);
            }
            return result;
        }

        /// <summary>
        /// Returns the raw Protected property of the volume instance whose session flag matches, or
        /// null if none matches. ManagementException is swallowed, so a failing query also yields
        /// null.
        /// </summary>
        private object GetVolumeProtectedValue(string volume, bool currentSession)
        {
            try
            {
                var uwfVolume = GetWmiUwfObjects("UWF_Volume", "DriveLetter", volume);
                if (uwfVolume != null)
                {
                    foreach (ManagementObject uwfVolumeItem in uwfVolume)
                    {
                        if ((bool)uwfVolumeItem.GetPropertyValue("CurrentSession") == currentSession)
                        {
                            return uwfVolumeItem.GetPropertyValue("Protected");
                        }
                    }
                }
            }
            catch (ManagementException)
            {
            }
            return null;
        }

        /// <summary>
        /// Reads the current-session instance; callers cannot tell "not protected" from "not found"
        /// because both give false.
        /// </summary>
        public bool IsVolumeCurrentSessionProtected(string volume)
        {
            bool result = false;
            var value = GetVolumeProtectedValue(volume, true);
            if (value != null)
            {
                bool.TryParse(value.ToString(), out result);
            }
            return result;
        }

        /// <summary>
        /// Same as the current-session check, but reads the instance whose CurrentSession is false.
        /// </summary>
        public bool IsVolumeNextSessionProtected(string volume)
        {
            bool result = false;
            var value = GetVolumeProtectedValue(volume, false);
            if (value != null)
            {
                bool.TryParse(value.ToString(), out result);
            }
            return result;
        }

        public bool IsHormEnabled()
        {
            bool result = false;
            var value = GetFieldValue("UWF_Filter", "HORMEnabled");
            if (value != null)
            {
                bool.TryParse(value.ToString(), out result);
            }
            return result;
        }

        /// <summary>
        /// A null volume protects "all". Otherwise the volume is reduced to its allowed characters
        /// before being placed on the command line.
        /// </summary>
        public CommandResponse ProtectVolume(string volume = null)
        {
            var parameters = $"Volume Protect {(volume != null ? SanitizeVolumeArgument(volume) : "all")}";
            var commandResult = LaunchUwfFilterCmd(parameters);
            commandResult.ResponseValue = CheckResponse(commandResult.ResponseValue);
            return commandResult;
        }

        /// <summary>
        /// Exclusions are removed through WMI before the unprotect command runs. The outcome of
        /// that removal is not checked, so the command runs either way.
        /// </summary>
        public CommandResponse UnprotectVolume(string volume, bool removeExclusions)
        {
            if (removeExclusions)
            {
                RemoveAllExclusions(volume);
            }
            var parameters = $"Volume Unprotect {SanitizeVolumeArgument(volume)}";
            var commandResult = LaunchUwfFilterCmd(parameters);
            commandResult.ResponseValue = CheckResponse(commandResult.ResponseValue);
            return commandResult;
        }

        public CommandResponse RemoveExclusion(string exclusionPath)
        {
            var parameters = $"File Remove-Exclusion \"{SanitizeQuotedArgument(exclusionPath)}\"";
            var commandResult = LaunchUwfFilterCmd(parameters);
            commandResult.ResponseValue = CheckResponse(commandResult.ResponseValue);
            return commandResult;
        }

        public CommandResponse RestoreFile(FileInfo file)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reads the first UWF_Overlay instance. A value above int.MaxValue fails to parse and
        /// yields 0, as does a missing instance.
        /// </summary>
        public int GetOverlayConsumption()
        {
            int result = 0;
            var value = GetFieldValue("UWF_Overlay", "OverlayConsumption");
            if (value != null)
            {
                int.TryParse(value.ToString(), out result);
            }
            return result;
        }

        /// <summary>
        /// MaximumSize of the first UWF_OverlayConfig instance, with the same 0 fallback as the
        /// overlay consumption read.
        /// </summary>
        public int GetCacheThreshold()
        {
            int result = 0;
            var value = GetFieldValue("UWF_OverlayConfig", "MaximumSize");
            if (value != null)
            {
                int.TryParse(value.ToString(), out result);
            }
            return result;
        }

        public CommandResponse SetCacheThreshold(long threshold)
        {
            // The threshold is formatted as a plain integer, with no range check here.
            var parameters = $"Overlay Set-Size {threshold}";
            var commandResult = LaunchUwfFilterCmd(parameters);
            commandResult.ResponseValue = CheckResponse(commandResult.ResponseValue);
            return commandResult;
        }

        public CommandResponse SetCriticalThreshold(long threshold)
        {
            var parameters = $"Overlay Set-CriticalThreshold {threshold}";
            var commandResult = LaunchUwfFilterCmd(parameters);
            commandResult.ResponseValue = CheckResponse(commandResult.ResponseValue);
            return commandResult;
        }

        public CommandResponse SetWarningThreshold(long threshold)
        {
            var parameters = $"Overlay Set-WarningThreshold {threshold}";
            var commandResult = LaunchUwfFilterCmd(parameters);
            commandResult.ResponseValue = CheckResponse(commandResult.ResponseValue);
            return commandResult;
        }

        /// <summary>
        /// With no volume name, every UWF_Volume instance is cleared. Otherwise only those whose
        /// DriveLetter matches are cleared.
        /// </summary>
        public bool RemoveAllExclusions(string volumeName = null)
        {
            var result = true;
            var uwfVolume = volumeName != null ? GetWmiUwfObjects("UWF_Volume", "DriveLetter", volumeName) : GetWmiUwfObjects("UWF_Volume");
            foreach (ManagementObject uwvVolumeItem in uwfVolume)
            {
                // The result starts true and becomes false on the first non-"0" ReturnValue, then
                // stays false. Example: return values 0, 5, 0 give false.
                result = ExecuteWmiUWfMethod(uwvVolumeItem, "RemoveAllExclusions")["ReturnValue"].ToString() != "0" ? false : result;
            }
            return result;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Wraps the arguments in a CMD launch model for uwfmgr.exe and returns the executor's
        /// response unchanged. Callers post-process it with CheckResponse.
        /// </summary>
        private CommandResponse LaunchUwfFilterCmd(string parameters)
        {
            var launchCmdModel = new LaunchCmdModel
            {
                Path = uwfMgr,
                Parameters = parameters,
                Type = ScriptType.CMD,
                Timeout = timeout
            };
            LaunchCmdCommand command = new LaunchCmdCommand { Model = launchCmdModel };
            return agentService.ExecuteCommand(command);
        }

        /// <summary>
        /// Removes every double quote, so a value such as a"b becomes ab. A null input stays null.
        /// </summary>
        private static string SanitizeQuotedArgument(string value)
        {
            return value?.Replace("\"", "");
        }

        /// <summary>
        /// Keeps only letters, digits and the characters : \ ? { } -, and drops the rest. Example:
        /// "C: &amp; x" loses the spaces and the ampersand and becomes "C:x".
        /// </summary>
        private static string SanitizeVolumeArgument(string value)
        {
            if (value == null)
            {
                return null;
            }
            var builder = new StringBuilder();
            foreach (var character in value)
            {
                if (char.IsLetterOrDigit(character) || character == ':' || character == '\\' || character == '?' || character == '{' || character == '}' || character == '-')
                {
                    builder.Append(character);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped. Otherwise the backslash added in
        /// front of each quote would itself be doubled. Example: C:\ becomes C:\\.
        /// </summary>
        private static string EscapeWqlValue(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Returns one entry per instance, in query order, including null property values. The list
        /// is empty when no instance exists, and null when a ManagementException is caught.
        /// </summary>
        private List<object> GetWmiUwfField(string wmiClassName, string fieldName, string wmiPropertyName = "", string wmiPropertyValue = "")
        {
            var propertyValuesobjects = new List<object>();
            try
            {
                var managementScope = new ManagementScope(@"\root\standardcimv2\embedded");
                ObjectQuery query = null;
                if (!String.IsNullOrEmpty(wmiPropertyName))
                {
                    // The property value is escaped for a double-quoted WQL literal. The class and
                    // property names are inserted as given.
                    query = new ObjectQuery($"select * from {wmiClassName} where {wmiPropertyName} = \"{EscapeWqlValue(wmiPropertyValue)}\"");
                }
                else
                {
                    query = new ObjectQuery($"select * from {wmiClassName}");
                }
                var searcher = new ManagementObjectSearcher(managementScope, query);

                var itemCollection = searcher.Get();
                object fieldValue = null;
                foreach (ManagementObject item in itemCollection)
                {
                    fieldValue = item.GetPropertyValue(fieldName);
                    propertyValuesobjects.Add(fieldValue);
                }
            }
            catch (ManagementException)
            {
                propertyValuesobjects = null;
            }
            return propertyValuesobjects;
        }

        /// <summary>
        /// Copies the supplied name/value pairs onto the method's input parameters. When none are
        /// supplied, null is passed as the input instead of the fetched parameter object.
        /// </summary>
        private ManagementBaseObject ExecuteWmiUWfMethod(ManagementObject wmiObject, string methodName, Dictionary<string, string> parameters = null)
        {
            var methodParameters = wmiObject.GetMethodParameters(methodName);
            if (parameters != null)
            {
                foreach (var param in parameters)
                {
                    methodParameters[param.Key] = param.Value;
                }
            }
            return wmiObject.InvokeMethod(methodName, parameters != null ? methodParameters : null, null);
        }

        /// <summary>
        /// Same query building as GetWmiUwfField, but returns the instances themselves. On
        /// ManagementException it logs and returns null.
        /// </summary>
        private ManagementObjectCollection GetWmiUwfObjects(string wmiClassName, string wmiPropertyName = "", string wmiPropertyValue = "")
        {
            ManagementObjectCollection objectCollection = null;

            try
            {
                var managementScope = new ManagementScope(@"\root\standardcimv2\embedded");
                ObjectQuery query = null;
                if (!String.IsNullOrEmpty(wmiPropertyName))
                {
                    query = new ObjectQuery($"select * from {wmiClassName} where {wmiPropertyName} = \"{EscapeWqlValue(wmiPropertyValue)}\"");
                }
                else
                {
                    query = new ObjectQuery($"select * from {wmiClassName}");
                }
                var searcher = new ManagementObjectSearcher(managementScope, query);

                objectCollection = searcher.Get();
            }
            catch (ManagementException ex)
            {
                Logger.GetLogger().Error("Management Exception");
                Logger.GetLogger().Error(ex);
                objectCollection = null;
            }
            return objectCollection;
        }

        /// <summary>
        /// Launch models are decoded from their output bytes, and other models use their Message
        /// with special characters removed. A successful model whose text contains "Error:" is
        /// replaced by a ModelError with MessageNumber -1 that carries that text.
        /// </summary>
        private IModel CheckResponse(IModel model)
        {
            var response = "";
            if (model is LaunchCmdModel || model is LaunchCmdModelError)
            {
                var modelOut = model is LaunchCmdModel ? ((LaunchCmdModel)model).Output : ((LaunchCmdModelError)model).Output;
                // Empty output from a launch model is treated as a failure and thrown rather than
                // returned.
                if (modelOut.Count > 0)
                {
                    var encodingCodePage = model is LaunchCmdModel ? ((LaunchCmdModel)model).EncodingCodePage : ((LaunchCmdModelError)model).EncodingCodePage;
                    // Only the first output entry is decoded, using the code page the launch model
                    // reports.
                    response = System.Text.Encoding.GetEncoding(encodingCodePage).GetString(modelOut[0]);
                }
                else
                {
                    throw new Exception("Error during retrieving the result of the uwf command -wrong command type");
                }
            }
            else
            {
                response = Utils.RemoveSpecialCharacters(model.Message);
            }


            // Models that already implement IModelError are returned as they are, even if their
            // text also contains "Error:".
            if (!(model is IModelError) && response.Contains("Error:"))
            {
                model = new ModelError { MessageNumber = -1, Message = response };
            }
            return model;
        }

        #endregion


        #region IWfConnector

        public CommandResponse AddRegistryExclusion(string key)
        {
            var parameters = $"Registry Add-Exclusion \"{SanitizeQuotedArgument(key)}\"";
            var commandResult = LaunchUwfFilterCmd(parameters);
            commandResult.ResponseValue = CheckResponse(commandResult.ResponseValue);
            return commandResult;
        }

        public CommandResponse RemoveRegistryExclusion(string key)
        {
            var parameters = $"Registry Remove-Exclusion \"{SanitizeQuotedArgument(key)}\"";
            var commandResult = LaunchUwfFilterCmd(parameters);
            commandResult.ResponseValue = CheckResponse(commandResult.ResponseValue);
            return commandResult;
        }

        public CommandResponse CommitRegistryChange(string key, string value)
        {
            // Key and value are each stripped of quotes and passed as separate quoted arguments.
            var parameters = $"Registry Commit \"{SanitizeQuotedArgument(key)}\" \"{SanitizeQuotedArgument(value)}\"";
            var commandResult = LaunchUwfFilterCmd(parameters);
            commandResult.ResponseValue = CheckResponse(commandResult.ResponseValue);
            return commandResult;
        }

        /// <summary>
        /// Mirrors the file exclusion query on UWF_RegistryFilter. The difference is that each
        /// RegistryKey is stored as given, with no drive prefix.
        /// </summary>
        public WriteFilterExclusions GetRegistryExclusions()
        {
            var registryExclusions = new WriteFilterExclusions();
            var uwfVolume = GetWmiUwfObjects("UWF_RegistryFilter");
            if (uwfVolume != null)
            {
                foreach (ManagementObject uwvVolumeItem in uwfVolume)
                {
                    var currentSession = (bool)uwvVolumeItem.GetPropertyValue("CurrentSession");
                    var uwfMethodResult = ExecuteWmiUWfMethod(uwvVolumeItem, "GetExclusions");
                    var exclusions = uwfMethodResult.GetPropertyValue("ExcludedKeys") as ManagementBaseObject[];
                    if (exclusions != null)
                    {
                        foreach (ManagementBaseObject exclusionItem in exclusions)
                        {
                            var registryKey = exclusionItem.GetPropertyValue("RegistryKey").ToString();
                            if (currentSession)
                            {
                                registryExclusions.CurrentSession.Add(registryKey);
                            }
                            else
                            {
                                registryExclusions.NextSession.Add(registryKey);
                            }
                        }
                    }
                }
            }
            return registryExclusions;
        }

        /// <summary>
        /// Only DISK and RAM are mapped. Any other value leaves the type empty, so the command
        /// becomes "Overlay Set-Type " with no type.
        /// </summary>
        public CommandResponse SetOverlayType(UwfOverlayType overlayType)
        {
            var overlayValue = "";
            switch (overlayType)
            {
                case UwfOverlayType.DISK:
                    overlayValue = "DISK";
                    break;
                case UwfOverlayType.RAM:
                    overlayValue = "RAM";
                    break;
            }
            var parameters = $"Overlay Set-Type {overlayValue}";
            var commandResult = LaunchUwfFilterCmd(parameters);
            commandResult.ResponseValue = CheckResponse(commandResult.ResponseValue);
            return commandResult;
        }

        public CommandResponse EnableHorm()
        {
            // Sent through the same uwfmgr path and response check as the other filter commands.
            var parameters = $"Filter Enable-HORM";
            var commandResult = LaunchUwfFilterCmd(parameters);
            commandResult.ResponseValue = CheckResponse(commandResult.ResponseValue);
            return commandResult;
        }

        public CommandResponse DisableHorm()
        {
            var parameters = $"Filter Disable-HORM";
            var commandResult = LaunchUwfFilterCmd(parameters);
            commandResult.ResponseValue = CheckResponse(commandResult.ResponseValue);
            return commandResult;
        }

        /// <summary>
        /// Defaults to RAM when the query fails or returns no instance. Otherwise a Type of 0 maps
        /// to RAM and any other value to DISK.
        /// </summary>
        public UwfOverlayType GetOverlayType()
        {
            var overlayValueObject = GetWmiUwfField("UWF_OverlayConfig", "Type");
            var overlayValue = UwfOverlayType.RAM;
            if (overlayValueObject != null && overlayValueObject.Count > 0)
            {
                // The unboxing cast requires the WMI value to be a UInt32; any other boxed type
                // throws here.
                overlayValue = (UInt32)overlayValueObject[0] == 0 ? UwfOverlayType.RAM : UwfOverlayType.DISK;
            }
            return overlayValue;
        }

        #endregion

        /// <summary>
        /// Nested delegate with the standard sender and EventArgs signature.
        /// </summary>
        public delegate void CacheThresholdEventHandler(object sender, EventArgs e);
    }
}
