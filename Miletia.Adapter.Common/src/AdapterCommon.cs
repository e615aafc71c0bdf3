/*
 * Implements the common agent adapter. Do maps each incoming command to a private handler by
 * comparing the upper-cased GUID of the command's runtime type. Every handler returns an IModel,
 * which is either the updated command model or a ModelError. Handlers reach configuration, agent
 * state and further commands through the IExecutor held in AgentService, and get write filters and
 * the install screen from AdapterFactory. Plugins are loaded on first use from per-plugin folders
 * and kept in Plugins, which also feeds the AppDomain assembly resolver. Persistent mode is
 * entered with StartPersistantMode, which runs PreparePersistance first, and left with
 * EndPersistantMode; both share the static ParamWatcher and marker files under ParamPath.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Runtime.InteropServices;
using Miletia.Adapter.Common.Adapters;
using Miletia.Adapter.Common.Download;
using Miletia.Adapter.Common.Upload;
using Miletia.Adapter.Common.Utils;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Commands;
using Miletia.Common.Commands.Common;
using Miletia.Common.Commands.GeneralConfiguration;
using Miletia.Common.Commands.InstallScreen;
using Miletia.Common.Commands.Inventory;
using Miletia.Common.Commands.ProfilManagement;
using Miletia.Common.Commands.Plugin;
using Miletia.Common.Commands.WriteFilter;
using Miletia.Common.Command;
using Miletia.Common.InstallScreen;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.InstallScreen;
using Miletia.Common.Models.Common;
using Miletia.Common.Models.DeviceSecurity;
using Miletia.Common.Models.GeneralConfiguration;
using Miletia.Common.Models.Inventory;
using Miletia.Common.Models.ProfilManagement;
using Miletia.Common.Models.Plugin;
using Miletia.Common.Models.WriteFilter;
using Miletia.Common.Plugin;
using Miletia.Common.Utils;
using Miletia.Engine.Pulse;
using Miletia.Common.Serialization;
using Miletia.Common;
using Miletia.Common.Communication;
using DnsClient;
using ArrayUtils = Miletia.Adapter.Common.Utils.ArrayUtils;

namespace Miletia.Adapter.Common
{
    [Guid("16314C2A-BC5B-4834-B5F8-0DC2123FEC66")]
    [CompatiblePlatforms(new[] { PlatformID.Unix, PlatformID.MacOSX, PlatformID.WinCE, PlatformID.Xbox, PlatformID.Win32NT, PlatformID.Win32S, PlatformID.Win32Windows })]
    public partial class AdapterCommon : IAdapterCommon, IAdapterTransfer
    {

        #region Vars
        // Static, so it is shared by every AdapterCommon instance. It is created on the first
        // StartPersistantMode call on a non-local server and reused after that, which is why
        // EndPersistantMode only stops it when it already exists.
        private static ParamWatcher paramWatcher;

        public DeviceHealthModel DeviceHealthModel { get; set; }

        public DeviceSecurityModel DeviceSecurityModel { get; set; }

        // The executor every handler goes through for configuration (AgentConfiguration), agent
        // state (AgentInfo) and nested commands (ExecuteCommand). It is set once by the
        // constructor and, for some calls, cast to IAgentCorePulseService or IAgentService.
        public IExecutor AgentService { get; private set; }

        // Plugins created by LoadPlugin, matched by Name in PluginManagement and scanned by
        // OnResolveAssembly. The list starts empty, so the first command for each plugin triggers
        // a load from disk.
        private IList<IPlugin> Plugins { get; set; }
        #endregion

        // Only stores the executor and creates the empty plugin list; no plugin is loaded here.
        public AdapterCommon(IExecutor executor)
        {
            AgentService = executor;
            Plugins = new List<IPlugin>();
        }

        #region Adapter methods
        // Reports the adapter as usable unconditionally; no platform or state check is made.
        public bool IsAvailable()
        {
            return true;
        }

        // Routes a command by the GUID attribute of its runtime type. A command reaches a handler
        // only when its class GUID, printed in the default hyphenated form and upper-cased, equals
        // one of the GUID constants below. Each handler receives the command cast with as, so a
        // class whose GUID matches but whose type differs yields a null argument there. Unknown
        // types and a null command are answered with a ModelError rather than an exception.
        public IModel Do(ICommand<IModelCommand> command)
        {
            IModel result;

            if (command != null)
            {
                // Guid.ToString() produces lower-case hex, hence the ToUpper before comparing with
                // the constants.
                switch (command.GetType().GUID.ToString().ToUpper())
                {
                    case SettingsCommand.GUID:
                        result = this.UpdateSettings(command.Model as SettingsModel);
                        break;
                    case global::Miletia.Common.Commands.Common.LaunchStartupCommands.GUID:
                        result = this.LaunchStartupCommands(command as LaunchStartupCommands);
                        break;
                    case DownloadCommand.GUID:
                        result = this.DownloadCommands(command as DownloadCommand);
                        break;
                    case UploadCommand.GUID:
                        result = this.UploadCommands(command as UploadCommand);
                        break;
                    case WriteFilterCommand.GUID:
                        result = this.ManageWriteFilter(command as WriteFilterCommand);
                        break;
                    case global::Miletia.Common.Commands.Common.UnlistmentCommand.GUID:
                        result = this.UnlistmentCommand(command as UnlistmentCommand);
                        break;
                    case EndPersistantModeCommand.GUID:
                        result = this.EndPersistantMode(command as EndPersistantModeCommand);
                        break;
                    case StartPersistantModeCommand.GUID:
                        result = this.StartPersistantMode(command as StartPersistantModeCommand);
                        break;
                    case LaunchInstallScreenCommand.GUID:
                        result = this.LaunchInstallScreen(command as LaunchInstallScreenCommand);
                        break;
                    case AgentConfigurationCommand.GUID:
                        result = this.AgentConfiguration(command as AgentConfigurationCommand);
                        break;
                    case PluginInventoryCommand.GUID:
                        result = this.GetPluginInventory(command as PluginInventoryCommand);
                        break;
                    // This handler ignores the command object and just lists the installed write
                    // filters.
                    case WriteFilterInfoCommand.GUID:
                        result = this.WriteFilterInfo();
                        break;
                    case GenerateInventoryCommand.GUID:
                        result = this.GenerateInventory(command as GenerateInventoryCommand);
                        break;
                    case FreeSpaceCommand.GUID:
                        result = this.FreeSpace(command as FreeSpaceCommand);
                        break;
                    case WakeOnLanCommand.GUID:
                        result = this.WakeOnLan(command as WakeOnLanCommand);
                        break;
                    case FileTransferConfigurationCommand.GUID:
                        result = this.FileTransferConfiguration(command as FileTransferConfigurationCommand);
                        break;
                    case global::Miletia.Common.Commands.InstallScreen.LockScreenCommand.GUID:
                        result = this.LockScreenManagement(command as global::Miletia.Common.Commands.InstallScreen.LockScreenCommand);
                        break;
                    case PluginCommand.GUID:
                        result = this.PluginManagement(command as PluginCommand);
                        break;
                    // The full type name goes into both the log and the returned message, so an
                    // unsupported command can be identified from either.
                    default:
                        Logger.GetLogger(this).Error("The command passed in parameters is not supported by AdapterCommon, {0}", command.GetType().FullName);
                        result = new ModelError
                        {
                            MessageNumber = 1060865,
                            Message = string.Format("The command passed in parameters is not supported by AdapterCommon, {0}", command.GetType().FullName)
                        };
                        break;
                }
            }
            else
            {
                Logger.GetLogger(this).Error("The command passed in parameters is null");
                result = new ModelError { MessageNumber = 1060866, Message = "The command passed in parameters is null" };
            }

            return result;
        }

        // Applies a new pulse frequency only when it differs from the stored PulseDelay by at
        // least 10 percent, and returns a SettingsModel only in that case. A change inside the
        // band, or an unchanged value, returns null. Example: a stored 300 gives the band
        // 270..330, so 320 is ignored while 330 or 250 is saved and pushed to the pulse engine.
        IModel UpdateSettings(SettingsModel model)
        {
            IModel result = null;

            if (model != null)
            {
                // Values below 30 are raised to 30 before any comparison, so a request of 10 is
                // handled as 30.
                model.PulseFrequency = Math.Max(model.PulseFrequency, 30);
                int pulseFrequency = AgentService.AgentConfiguration.PulseDelay;

                if (pulseFrequency != model.PulseFrequency)
                {
                    double acceptedDelayMin = pulseFrequency * 0.9;
                    double acceptedDelayMax = pulseFrequency * 1.1;

                    // Both bounds are inclusive, so a value at exactly 90 or 110 percent of the
                    // current delay counts as a change.
                    if (model.PulseFrequency >= acceptedDelayMax || model.PulseFrequency <= acceptedDelayMin)
                    {
                        // The new delay is stored first, and then the pulse engine is told to
                        // recompute its frequency. It is passed true when the agent is not on a
                        // long pulse.
                        AgentService.AgentConfiguration.UpdateConfiguration(AgentConfigurationKey.PulseDelay, model.PulseFrequency);
                        Logger.GetLogger(this).Warn(string.Format("New pulse frequency is set: {0}", model.PulseFrequency));

                        ((IAgentCorePulseService)AgentService).PulseEngine.UpdatePulseFrequency(!((IAgentCorePulseService)AgentService).IsOnLongPulse);

                        pulseFrequency = model.PulseFrequency;                        
                        // The echoed model carries the clamped value that was actually applied,
                        // not the raw request.
                        result = new SettingsModel { PulseFrequency = pulseFrequency };
                    }
                }
            }
            else
            {
                // Only a null model produces an error; a model whose frequency is skipped produces
                // null instead.
                result = new ModelError { MessageNumber = 1, Message = "No settings to update", MessageParams = new[] { "No settings to update" } };
                Logger.GetLogger(this).Warn(result.Message);
            }

            return result;
        }

        private IModel GetPluginInventory(PluginInventoryCommand pluginInventoryCommand)
        {
            // process plugins : get name & versions
            pluginInventoryCommand.Model = new PluginInformationsModel();
            pluginInventoryCommand.Model.plugins = new List<PluginInventoryModel>();
            foreach (string dir in Directory.GetDirectories(this.AgentService.AgentConfiguration.PluginsFolder))
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(dir);
                // The path is folder, separator, folder name and .dll; for example
                // Plugins/Foo/Foo.dll for a folder named Foo.
                FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(string.Format("{0}{1}{2}.dll", dir, Path.DirectorySeparatorChar, directoryInfo.Name));
                if (fileVersion != null)
                {
                    // FileDescription fills both PluginName and Title.
                    PluginInventoryModel pluginInventory = new PluginInventoryModel()
                    {
                        Version = fileVersion.FileVersion,
                        PluginName = fileVersion.FileDescription,
                        Title = fileVersion.FileDescription,
                        Copyright = fileVersion.LegalCopyright,
                        Publisher = fileVersion.CompanyName,
                        Description = fileVersion.Comments
                    };

                    pluginInventoryCommand.Model.plugins.Add(pluginInventory);
                }
            }            

            return pluginInventoryCommand.Model;
        }

        // Broadcasts one action to every plugin folder. It builds a PluginCommand for each folder
        // name and sends it through PluginManagement, which loads the plugin on first use. The
        // individual results are discarded, so failures only show up in the log.
        public void PluginAction(string action, string parameters)
        {
            Logger.GetLogger(this).Debug("Plugin Action - action: {0} - parameters {1}", action, parameters);

            foreach (string dir in Directory.GetDirectories(this.AgentService.AgentConfiguration.PluginsFolder))
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(dir);
                Logger.GetLogger(this).Debug("Plugin Action directory plugin called - {0}", directoryInfo.Name);
                PluginCommand command = new PluginCommand();
                command.Model = new PluginModel
                {
                    Action = action,
                    Parameters = parameters,
                    PluginAgentName = directoryInfo.Name

                };
                this.PluginManagement(command);

            }
        }

        // Appends the card only if no card already in the list has the same MacAddress string,
        // compared case-sensitively. The flag stays true exactly when no match is found; the loop
        // stops at the first match.
        private void AddNetworkCard(IList<NetworkCard> networkCards, NetworkCard networkCardToAdd)
        {
            bool alreadyExistingNetworkCard = true;
            foreach (NetworkCard currentNetworkCard in networkCards)
            {
                if (currentNetworkCard.MacAddress == networkCardToAdd.MacAddress)
                {
                    alreadyExistingNetworkCard = false;
                    break;
                }
            }

            if (alreadyExistingNetworkCard)
            {
                networkCards.Add(networkCardToAdd);
            }
        }

        // Gets hardware identity data from the executor through GenerateIdentityCommand and copies
        // it into an AgentIdentity keyed by the configured RemoteID. Any response that is not an
        // IdentityModel, such as a ModelError, is turned into an exception carrying its message,
        // so callers see failure only by catching.
        public AgentIdentity GenerateIdentity(IAgentConfiguration agentConfiguration)
        {
            Logger.GetLogger(this).Info("Generate identity for current agent");
            IModel modelIdentity = this.AgentService.ExecuteCommand(new GenerateIdentityCommand()).ResponseValue;

            if (!(modelIdentity is IdentityModel))
            {
                throw new Exception(modelIdentity.Message);
            }
            else
            {
                IdentityModel identity = modelIdentity as IdentityModel;
                // The agent version is read from the assembly that defines the executor's runtime
                // type, not from this adapter's assembly.
                var version = this.AgentService.GetType().Assembly.GetName().Version;

                // Identity fields are copied one by one. PreviousAgentVersion comes from the
                // identity model, while AgentVersion comes from the assembly version read above.
                return new AgentIdentity(2)
                {
                    AgentIdentifier = agentConfiguration.RemoteID,
                    NetworkCards = identity.NetworkCards,
                    SecurityIdentifier = identity.SecurityIdentifier,
                    Computer = identity.Computer,
                    Motherboard = identity.Motherboard,
                    Bios = identity.Bios,
                    DiskDrives = identity.DiskDrives,
                    Hostname = identity.Hostname,
                    AgentVersion = version,
                    PreviousAgentVersion = identity.PreviousAgentVersion
                };
            }
        }

        // Compares two '&'-separated hashes. The first item is treated as the motherboard part and
        // the remaining items as MAC addresses. Going by the Except and ArraysEqual checks, the
        // device counts as new only when no MAC is shared in either direction and the first item
        // differs as well. Any shared MAC, or an unchanged first item, keeps the device the same.
        private bool IsNewDevice(string currentHash, string savedHash)
        {
            bool isNewDevice = false;

            char[] separators = new[] { '&' };
            // RemoveEmptyEntries means repeated or trailing separators, as in a&&b&, produce no
            // empty items.
            string[] ss = savedHash.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            string[] currentHashItems = currentHash.Split(separators, StringSplitOptions.RemoveEmptyEntries);

            string[] savedMacAddresses = ArrayUtils.Skip(ss, 1u);
            string[] currentMacAddresses = ArrayUtils.Skip(currentHashItems, 1u);

            // Both hashes must contribute at least one MAC item. Otherwise an error is logged and
            // the method returns false without comparing.
            if (savedMacAddresses.Length > 0 && currentMacAddresses.Length > 0)
            {
                string[] couldBeAddedCurrentMacAddresses = ArrayUtils.Except(currentMacAddresses, savedMacAddresses);
                string[] wereRemovedSavedMacAddresses = ArrayUtils.Except(savedMacAddresses, currentMacAddresses);

                bool couldBeAddedMacsIsEqual = ArrayUtils.ArraysEqual(currentMacAddresses, couldBeAddedCurrentMacAddresses);
                bool wereRemovedMacsIsEqual = ArrayUtils.ArraysEqual(savedMacAddresses, wereRemovedSavedMacAddresses);
                bool isNewMotherboard = currentHashItems[0] != ss[0];

                isNewDevice = couldBeAddedMacsIsEqual && wereRemovedMacsIsEqual && isNewMotherboard;
            }
            else
            {
                string message = @"An agent should have at least one network card with mac address to communicate with management server.";
                Logger.GetLogger().Error(message);
            }

            return isNewDevice;
        }

        /// <summary>
        /// Plugin management and communication
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        private IModel PluginManagement(global::Miletia.Common.Commands.Plugin.PluginCommand command)
        {
            // Finds a loaded plugin whose Name equals PluginAgentName and runs the action on it.
            // The plugin's message goes into the model's Result, or into a ModelError when the
            // plugin flags an error. When no loaded plugin matches, the plugin is loaded from its
            // folder and the method calls itself again. Any exception, including one thrown by the
            // plugin, becomes a generic ModelError.
            IModel result = null;
            bool pluginFound = false;
            Logger.GetLogger(this).Info("Plugin Management command received - pluginName: {0} - action: {1} - parameters {2}", command.Model.PluginAgentName, command.Model.Action, command.Model.Parameters);
            try
            {
                foreach (IPlugin plugin in this.Plugins)
                {

                    // The loop does not stop at a match, so every loaded plugin with that name
                    // runs the action. An error from any of them replaces the result, while a
                    // later success never replaces an earlier error.
                    if (plugin.Name == command.Model.PluginAgentName)
                    {
                        pluginFound = true;
                        PluginResult pluginResult = plugin.ExecuteAction(command.Model.Action, command.Model.Parameters);
                        if (pluginResult.Error)
                        {
                            result = new ModelError
                            {
                                Message = pluginResult.Message,
                                MessageNumber = 19922944,
                                MessageParams = new[] { pluginResult.Message }
                            };
                        }
                        else
                        {
                            // On success the plugin's message is written back into the same model
                            // object that is returned.
                            command.Model.Result = pluginResult.Message;
                        }

                        if (result == null)
                        {
                            // Return the modified plugin
                            result = command.Model;
                        }
                    }
                }

                // Load plugins if needed
                if (!pluginFound)
                {
                    // A load failure carries just the plugin name in MessageParams, while Message
                    // holds the full sentence.
                    if (!this.LoadPlugin(command))
                    {
                        string messageError = "Cannot load the plugin '" + command.Model.PluginAgentName + "', please verify the plugins folder.";
                        Logger.GetLogger(this).Error(messageError);
                        result = new ModelError
                        {
                            Message = messageError,
                            MessageNumber = 1064961,
                            MessageParams = new[] { command.Model.PluginAgentName }
                        };
                    }
                    else
                    {
                        // The recursive pass finds the new instance only if its Name equals the
                        // folder name it was loaded from; that sets pluginFound and runs the
                        // action.
                        result = this.PluginManagement(command);
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.GetLogger().Error(ex);
                result = new ModelError { Message = "Error during plugin management", MessageNumber = 1064962};
            }

            return result;
        }

        // Scans PluginsFolder for the folder named PluginAgentName, loads the DLL of the same
        // name, and creates one instance of every exported class that implements IPlugin. Each
        // instance is added to Plugins, gets its folder's DLLs loaded by LoadExternalLibs, and
        // then receives the executor through SetContext, in that order. Returns true once at least
        // one plugin was created; a missing folder, a DLL with no IPlugin class or a load
        // exception gives false.
        private bool LoadPlugin(PluginCommand command)
        {
            bool result = false;
            foreach (string dir in Directory.GetDirectories(this.AgentService.AgentConfiguration.PluginsFolder))
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(dir);
                if (directoryInfo.Name == command.Model.PluginAgentName)
                {
                    try
                    {
                        Assembly assembly = Assembly.LoadFile(string.Format("{0}{1}{2}.dll", dir, Path.DirectorySeparatorChar, directoryInfo.Name));
                        foreach (Type aType in assembly.GetExportedTypes())
                        {
                            // The interface is looked up by its full name.
                            // Activator.CreateInstance then needs a public parameterless
                            // constructor on each matching class.
                            if (aType.IsClass && aType.GetInterface(typeof(IPlugin).FullName) != null)
                            {
                                IPlugin plugin = (IPlugin)Activator.CreateInstance(aType);
                                this.Plugins.Add(plugin);
                                this.LoadExternalLibs(plugin);
                                plugin.SetContext(this.AgentService);
                                result = true;
                            }
                        }

                        // Stopping here keeps later, non-matching folders from resetting result to
                        // false in the else branch below.
                        if (result == true)
                        {
                            break;
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.GetLogger().Error(exception);
                        result = false;
                    }
                }
                else
                {
                    // Every non-matching folder sets false, so a true result survives only because
                    // of the break above.
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Load specific dependencies for a plugin
        /// </summary>
        /// <param name="plugin">IPlugin</param>
        private void LoadExternalLibs(IPlugin plugin)
        {
            // Removing before adding leaves exactly one OnResolveAssembly subscription, however
            // many plugins are loaded; removing a handler that is not attached has no effect.
            AppDomain.CurrentDomain.AssemblyResolve -= this.OnResolveAssembly;
            AppDomain.CurrentDomain.AssemblyResolve += this.OnResolveAssembly;

            // The folder path is rebuilt from plugin.Name, so that name must equal the folder the
            // plugin was loaded from.
            DirectoryInfo directory = new DirectoryInfo(string.Format("{0}{1}{2}", this.AgentService.AgentConfiguration.PluginsFolder, Path.DirectorySeparatorChar, plugin.Name));
            foreach (var file in directory.GetFiles("*.dll"))
            {

                // Every DLL in the folder, the plugin's own DLL included, is loaded into the
                // current AppDomain by assembly name. Each one is recorded in LoadedAssemblies so
                // that OnResolveAssembly can hand it out later.
                AssemblyName load = AssemblyName.GetAssemblyName(file.FullName);
                Assembly assembly = AppDomain.CurrentDomain.Load(load);
                // The list is created on demand, so a plugin may start with LoadedAssemblies null.
                if (plugin.LoadedAssemblies == null)
                {
                    plugin.LoadedAssemblies = new List<Assembly>();
                }
                plugin.LoadedAssemblies.Add(assembly);
            }
        }

        /// <summary>
        /// Method for loading dll specific for a plugin
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="args">ResolveEventArgs</param>
        /// <returns></returns>
        private Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            // Answers the runtime's AssemblyResolve request from the assemblies recorded by
            // LoadExternalLibs. It matches args.Name exactly against each FullName, so name,
            // version, culture and public key token must all agree. Plugins are searched in load
            // order and the first hit wins. Null is returned when nothing matches, leaving
            // resolution to fail or to other handlers.
            Assembly result = null;
            foreach (IPlugin plugin in this.Plugins)
            {
                if (plugin.LoadedAssemblies == null)
                {
                    continue;
                }

                foreach (Assembly assembly in plugin.LoadedAssemblies)
                {
                    if (assembly.FullName == args.Name)
                    {
                        result = assembly;
                        break;
                    }
                }

                if (result != null)
                {
                    break;
                }
            }

            return result;
        }
        #endregion

        // Acts as a setter when the command carries a model, writing the four speed limits into
        // configuration. When the model is null it acts as a getter and fills the model from the
        // stored limits. In both cases the command's model is returned.
        private IModel FileTransferConfiguration(FileTransferConfigurationCommand command)
        {
            if (command.Model != null)
            {
                FileTransferConfigurationModel fileTransferConfigurationModel = command.Model;
                this.AgentService.AgentConfiguration.UpdateConfiguration(AgentConfigurationKey.FileTransferDirectGlobalDownloadSpeed, fileTransferConfigurationModel.DirectGlobalSpeedDownloadLimit);
                this.AgentService.AgentConfiguration.UpdateConfiguration(AgentConfigurationKey.FileTransferDirectGlobalUploadSpeed, fileTransferConfigurationModel.DirectGlobalSpeedUploadLimit);
                this.AgentService.AgentConfiguration.UpdateConfiguration(AgentConfigurationKey.FileTransferDirectDownloadSpeed, fileTransferConfigurationModel.DirectSpeedDownloadLimit);
                this.AgentService.AgentConfiguration.UpdateConfiguration(AgentConfigurationKey.FileTransferDirectUploadSpeed, fileTransferConfigurationModel.DirectSpeedUploadLimit);
            }
            else
            {
                command.Model = this.FileTransferConfigurationInitialization();
            }

            return command.Model;
        }

        /// <summary>
        /// Get the url of the manager
        /// </summary>
        /// <returns></returns>
        private string GetUrlManager()
        {
            string url = this.AgentService.AgentConfiguration.ManagerHandlerURL.ToString().Replace("/" + this.AgentService.AgentConfiguration.ManagerHandlerPath, "");
            int urlLength = url.Length;

            if (url.EndsWith("/"))
            {
                url = url.Remove(urlLength - 1, 1);
            }

            // When IsDefaultPort is true the port number is written explicitly. A non-default port
            // is already part of the URI's string form, so only the slash is added.
            url = this.AgentService.AgentConfiguration.ManagerHandlerURL.IsDefaultPort
                ? string.Format("{0}:{1}/", url, this.AgentService.AgentConfiguration.ManagerHandlerURL.Port)
                : url + "/";

            return url;
        }

        /// <summary>
        /// Initialize fileTransferConfiguration at startup
        /// </summary>
        /// <returns></returns>
        private FileTransferConfigurationModel FileTransferConfigurationInitialization()
        {
            // Snapshot of the four transfer limits currently held in configuration. It is used
            // when a FileTransferConfigurationCommand arrives without a model.
            return new FileTransferConfigurationModel()
            {
                DirectGlobalSpeedDownloadLimit = this.AgentService.AgentConfiguration.FileTransferDirectGlobalSpeedDownloadLimit,
                DirectGlobalSpeedUploadLimit = this.AgentService.AgentConfiguration.FileTransferDirectGlobalSpeedUploadLimit,
                DirectSpeedDownloadLimit = this.AgentService.AgentConfiguration.FileTransferDirectSpeedDownloadLimit,
                DirectSpeedUploadLimit = this.AgentService.AgentConfiguration.FileTransferDirectSpeedUploadLimit,

            };
        }

        /// <summary>
        /// Wake on lan
        /// </summary>
        /// <param name="wakeOnLanCommand"></param>
        /// <returns></returns>
        private IModel WakeOnLan(WakeOnLanCommand wakeOnLanCommand)
        {
            // Sends a wake-up for each non-empty MAC in MacsToWakeUp and returns the same model.
            // The first exception, whether from a null model or list or from WakeOnLanManager,
            // stops the remaining MACs and yields a ModelError.
            IModel result;
            try
            {
                WakeOnLanModel wakeOnLanModel = wakeOnLanCommand.Model;
                Logger.GetLogger(this).Info("WakeOnLanCommand, {0} devices to wake up", wakeOnLanModel.MacsToWakeUp.Count);
                foreach (string mac in wakeOnLanModel.MacsToWakeUp)
                {
                    if (!string.IsNullOrEmpty(mac))
                    {
                        WakeOnLanManager.WakeUp(mac);
                    }
                }

                result = wakeOnLanModel;
            }
            catch (Exception exception)
            {
                Logger.GetLogger(this).Error(exception);
                result = new ModelError { MessageNumber = 1060867, Message = "Error during Wake on lan" };
            }

            return result;
        }

        /// <summary>
        /// Generate inventory
        /// </summary>
        /// <param name="generateInventoryCommand"></param>
        /// <returns></returns>
        private IModel GenerateInventory(GenerateInventoryCommand generateInventoryCommand)
        {
            // Runs ExportInventoryCommand and ExportConfigurationCommand through the executor, but
            // only for the parts flagged in the model, then attaches both results to the model. A
            // requested part that comes back as anything other than its export model fails the
            // whole call. An unrequested part is simply left null.
            IModel result;
            try
            {
                GenerateInventoryModel generateInventoryModel = generateInventoryCommand.Model;
                ExportInventoryModel inventory = null;
                ExportConfigurationModel configuration = null;
                if (generateInventoryModel.DoInventory)
                {
                    inventory = this.AgentService.ExecuteCommand(new ExportInventoryCommand()).ResponseValue as ExportInventoryModel;
                }

                if (generateInventoryModel.DoConfiguration)
                {
                    configuration = this.AgentService.ExecuteCommand(new ExportConfigurationCommand()).ResponseValue as ExportConfigurationModel;
                }

                // Example: with DoInventory true and DoConfiguration false, a valid inventory
                // passes, because the configuration half is satisfied by not being requested. With
                // the same flags, a ModelError from the inventory export fails.
                if ((inventory != null || !generateInventoryModel.DoInventory) && (configuration != null || !generateInventoryModel.DoConfiguration))
                {
                    generateInventoryModel.ExportConfigurationModel = configuration;
                    generateInventoryModel.ExportInventoryModel = inventory;
                    result = generateInventoryModel;
                }
                else
                {
                    result = new ModelError { MessageNumber = 1060870, Message = "The inventory or the configuration is null" };
                }
            }
            catch (Exception exception)
            {
                Logger.GetLogger(this).Error(exception);
                result = new ModelError { MessageNumber = 1060871, Message = "Error during generate inventory" };
            }

            return result;
        }

        // Returns the info of every installed write filter. GetWriteFilters has already dropped
        // filters whose info is not a WriteFilterModel.
        private IModelList<WriteFilterModel> WriteFilterInfo()
        {
            IModelList<WriteFilterModel> wfInfos = this.GetWriteFilters();
            Logger.GetLogger(this).Debug("Found {0} write filters", wfInfos.Count);

            return wfInfos;
        }

        // Starts the install screen with the requested ReplaceShell flag while IsInPersistance is
        // held false. Afterwards the flag is set to true, whatever it was before. Returns null
        // when the factory supplies no install screen.
        private IModel LaunchInstallScreen(LaunchInstallScreenCommand command)
        {
            IModel result = null;
            IInstallScreen installScreen = AdapterFactory.GetInstance().GetInstallScreen(this.AgentService);

            if (installScreen != null)
            {
                this.AgentService.AgentInfo.IsInPersistance = false;
                result = installScreen.StartInstallScreen(command.Model.ReplaceShell);
                this.AgentService.AgentInfo.IsInPersistance = true;
            }

            return result;
        }

        // Setter when the command has a model, getter otherwise. The setter stores the ports, the
        // hello sleep bounds and InventoryEnabled. It replaces the manager URL only when the
        // string parses as a URI, so an unparsable URL silently keeps the old one. The getter
        // reads back from the concrete AgentConfiguration and returns an empty model if the
        // configuration is some other type.
        private IModel AgentConfiguration(AgentConfigurationCommand command)
        {
            IModel result = new AgentConfigurationModel();
            if (command.Model != null)
            {                
                if (!string.IsNullOrEmpty(command.Model.ManagerHandlerURL))
                {
                    if (Uri.TryCreate(command.Model.ManagerHandlerURL, UriKind.RelativeOrAbsolute, out Uri managerUrl))
                    {
                        this.AgentService.AgentConfiguration.UpdateConfiguration(AgentConfigurationKey.ManagerHandlerURL, managerUrl);
                    }
                }

                this.AgentService.AgentConfiguration.UpdateConfiguration(AgentConfigurationKey.EnlistmentPort, command.Model.EnlistmentPort);
                this.AgentService.AgentConfiguration.UpdateConfiguration(AgentConfigurationKey.SynchronisationPort, command.Model.SynchronisationPort);
                // The model carries hello sleeps in seconds, while configuration stores
                // milliseconds: 60 becomes 60000.
                this.AgentService.AgentConfiguration.UpdateConfiguration(AgentConfigurationKey.HelloSleepMax, command.Model.HelloSleepMax * 1000);
                this.AgentService.AgentConfiguration.UpdateConfiguration(AgentConfigurationKey.HelloSleepMin, command.Model.HelloSleepMin * 1000);
                this.AgentService.AgentConfiguration.UpdateConfiguration(AgentConfigurationKey.InventoryEnabled, command.Model.InventoryEnabled);
                result = command.Model;
            }
            else
            {
                try
                {
                    AgentConfiguration configuration = this.AgentService.AgentConfiguration as AgentConfiguration;

                    if (configuration != null)
                    {
                        AgentConfigurationModel service = new AgentConfigurationModel();
                        service.EnlistmentPort = configuration.EnlistmentPort;
                        service.ManagerHandlerURL = configuration.ManagerHandlerURL != null ? configuration.ManagerHandlerURL.ToString() : string.Empty;
                        // PulseDelay is reported here, but the setter branch above never writes
                        // it; pulse changes go through UpdateSettings.
                        service.PulseDelay = configuration.PulseDelay;
                        service.SynchronisationPort = configuration.SynchronisationPort;
                        // Reading back uses integer division, so 1500 ms is reported as 1 second.
                        service.HelloSleepMax = configuration.HelloSleepMax / 1000;
                        service.HelloSleepMin = configuration.HelloSleepMin / 1000;
                        service.InventoryEnabled = configuration.InventoryEnabled;
                        result = service;
                    }
                }
                catch (Exception exception)
                {
                    Logger.GetLogger(this).Error(exception);
                    // This error sets only MessageNumber and the exception text as its parameter;
                    // Message itself stays unset.
                    result = new ModelError { MessageNumber = 1, MessageParams = new[] { exception.Message } };
                }
            }

            return result;
        }

        // Dispatches on the model's Action; GetWriteFilterInfo also calls it with CurrentState.
        // Enable and Disable both answer with the state read after the change.
        private IModel ManageWriteFilter(WriteFilterCommand command)
        {
            IModel result;
            switch (command.Model.Action)
            {
                case WriteFilterActions.CurrentState:
                    result = this.GetCurrentState();
                    break;
                case WriteFilterActions.Disable:
                    result = this.DisableWriteFilter();
                    break;
                case WriteFilterActions.GetAllWriteFiltersInstalled:
                    result = this.GetWriteFilters();
                    break;
                case WriteFilterActions.Enable:
                    result = this.EnableWriteFilter();
                    break;
                default:
                    result = new ModelError { MessageNumber = 1060872, Message = "This action is not supported by ManageWriteFilter method" };
                    break;
            }

            return result;
        }

        // Acts on the write filter the factory reports as current. With no current filter the
        // method returns null rather than an error. On success it returns the state re-read after
        // enabling, and any exception becomes a ModelError.
        private IModel EnableWriteFilter()
        {
            Logger.GetLogger(this).Debug("Begin Enable Write filter");
            IModel result = null;

            try
            {
                IAdapterWriteFilter wf = AdapterFactory.GetInstance().GetCurrentWriteFilter(this.AgentService);

                if (wf != null)
                {
                    wf.EnableWriteFilter();
                    result = this.GetCurrentState();
                }
            }
            catch (Exception exception)
            {
                Logger.GetLogger(this).Error(exception);
                result = new ModelError { MessageNumber = 1060873, Message = "Error during enabling WF" };
            }

            return result;
        }

        // Mirror of EnableWriteFilter. It returns null when there is no current write filter, the
        // re-read state on success, and a ModelError on exception.
        private IModel DisableWriteFilter()
        {
            Logger.GetLogger(this).Debug("Begin Disable Write filter");
            IModel result = null;

            try
            {
                IAdapterWriteFilter wf = AdapterFactory.GetInstance().GetCurrentWriteFilter(this.AgentService);

                if (wf != null)
                {
                    wf.DisableWriteFilter();
                    result = this.GetCurrentState();
                }
            }
            catch (Exception exception)
            {
                Logger.GetLogger(this).Error(exception);
                result = new ModelError { MessageNumber = 1060874, Message = "Error during disabling WF" };
            }

            return result;
        }

        // Collects GetWriteFilterInfo from every write filter adapter the factory lists and keeps
        // only results that are a WriteFilterModel. An empty list, not an error, means none were
        // found.
        private IModelList<WriteFilterModel> GetWriteFilters()
        {
            Logger.GetLogger(this).Debug("Begin GetWriteFilters");
            IModelList<WriteFilterModel> wfinfos = new ModelList<WriteFilterModel>();
            List<IAdapterWriteFilter> wfs = AdapterFactory.GetInstance().GetAdapterWriteFilters(this.AgentService);
            Logger.GetLogger(this).Debug("Found {0} WriteFilters", wfs.Count);
            foreach (IAdapterWriteFilter wf in wfs)
            {
                WriteFilterModel wfinfo = wf.GetWriteFilterInfo() as WriteFilterModel;
                if (wfinfo != null)
                {
                    wfinfos.Add(wfinfo);
                }
            }

            return wfinfos;
        }

        // Returns the current filter's info model as given, which may be any IModel, or a
        // ModelError when the factory reports no current filter.
        private IModel GetCurrentState()
        {
            Logger.GetLogger(this).Debug("Begin GetCurrentState");
            IModel result;
            IAdapterWriteFilter wf = AdapterFactory.GetInstance().GetCurrentWriteFilter(this.AgentService);

            if (wf != null)
            {
                result = wf.GetWriteFilterInfo();
            }
            else
            {
                Logger.GetLogger(this).Debug("Any WriteFilter is enabled on this computer");
                result = new ModelError { MessageNumber = 1060875, Message = "Any WriteFilter is enabled on this computer" };
            }

            return result;
        }

        // Checks two things in order: that a test file can be moved into the target folder, and
        // that the drive has room. Only then is the command handed to a new DownloadDispatcher. A
        // null command returns null, and either failed check returns a ModelError without
        // downloading.
        private IModel DownloadCommands(DownloadCommand command)
        {
            Logger.GetLogger(this).Info("Execute download command");

            IModel result = null;
            if (command != null)
            {
                if (String.IsNullOrWhiteSpace(command.Model.Name))
                {
                    int lastIndex = command.Model.Path.LastIndexOf('/');
                    // The last backslash is tried only when there is no forward slash. With
                    // neither, lastIndex stays -1 and Substring(0) makes the whole Path the name.
                    if (lastIndex == -1)
                    {
                        lastIndex = command.Model.Path.LastIndexOf('\\');
                    }
                    command.Model.Name = command.Model.Path.Substring(lastIndex + 1);

                    command.Model.TargetPath = Path.Combine(command.Model.TargetPath, command.Model.Name);
                }

                Logger.GetLogger(this).Debug("Check if the file is movable to the destination folder.");
                // The movability probe runs before the space check, so a target that cannot be
                // written is reported as Access is denied without measuring the drive.
                if (!this.CheckIfFileIsMovable(command.Model))
                {
                    result = new ModelError { MessageNumber = 1060912, Message = "Access is denied." };
                    Logger.GetLogger(this).Error(result.Message);
                }
                else
                {
                    Logger.GetLogger(this).Debug("Check if there is enough free space to download the file.");
                    if (this.AsFreeSpace(command.Model))
                    {
                        Logger.GetLogger(this).Debug("Enough free space, start to download the file.");
                        result = new DownloadDispatcher(this.AgentService, this).Do(command);
                    }
                    else
                    {
                        result = new ModelError { MessageNumber = 1060881, Message = "Not enough free space." };
                        Logger.GetLogger(this).Error(result.Message);
                    }
                }
            }

            return result;
        }

        // Probes write and move permission by creating an empty GUID-named file in LocalFolderPath
        // and moving it into the folder of TargetPath. The finally block removes the probe
        // wherever it ended up and deletes the target folder if this probe created it. Returns
        // false and logs the message on any exception.
        private bool CheckIfFileIsMovable(DownloadModel model)
        {
            bool result = true;
            Guid moveTargetGuid = Guid.NewGuid();
            bool isDirectoryCreated = true;
            // LocalFolderPath is joined by plain concatenation, so it must already end with a
            // directory separator.
            string fullPathTmp = string.Format("{0}{1}", this.AgentService.AgentConfiguration.LocalFolderPath, moveTargetGuid);
            string targetRootPath = Path.GetDirectoryName(model.TargetPath);
            string finalPath = Path.Combine(targetRootPath, moveTargetGuid.ToString());
            try
            {
                File.Create(fullPathTmp).Close();

                if (!Directory.Exists(targetRootPath))
                {
                    Directory.CreateDirectory(targetRootPath);
                    // isDirectoryCreated set to false means the folder did not exist before and
                    // was created here, so the cleanup below removes it again.
                    isDirectoryCreated = false;
                }

                File.Move(fullPathTmp, finalPath);
            }
            catch (Exception ex)
            {
                result = false;
                Logger.GetLogger(this).Error(ex.Message);
            }
            finally
            {
                // Remove fake file from source and target paths.
                if (File.Exists(fullPathTmp))
                {
                    // If the move did not happen, the probe is still in the source folder.
                    // Otherwise it sits in the target folder and is deleted there.
                    File.Delete(fullPathTmp);
                }
                else
                {
                    finalPath = Path.Combine(targetRootPath, moveTargetGuid.ToString());
                    if (File.Exists(finalPath))
                    {
                        File.Delete(finalPath);
                    }
                }

                if (!isDirectoryCreated && Directory.Exists(targetRootPath))
                {
                    // Only a folder created by this probe is removed; a folder that existed before
                    // stays untouched.
                    Directory.Delete(targetRootPath);
                }
            }

            return result;
        }
        // Decides whether the target drive can take the rest of the download. Bytes already
        // present in a partial file named after ResourceGuid in LocalFolderPath are subtracted
        // from Size, floored at zero. In P2P mode, which needs both the model flag and P2pStatus,
        // the full Size is added on top. Example: Size 100 MB with 40 MB cached needs 60 MB direct
        // or 160 MB in P2P mode, and free space must be strictly greater.
        private bool AsFreeSpace(DownloadModel model)
        {
            bool result = false;

            if (model != null)
            {
                try
                {
                    FileInfo file = new FileInfo(model.TargetPath);
                    // A TargetPath whose FileInfo has no Directory leaves the result false.
                    if (file.Directory != null)
                    {
                        string path = string.Format("{0}{1}", this.AgentService.AgentConfiguration.LocalFolderPath, model.ResourceGuid);
                        Logger.GetLogger(this).Debug("Checked path : {0}", path);
                        long neededSize = model.Size;
                        
                        if (File.Exists(path))
                        {
                            FileInfo fileInfo = new FileInfo(path);
                            neededSize -= fileInfo.Length;
                            if (neededSize < 0)
                            {
                                neededSize = 0;
                            }
                        }

                        // Free space is measured on the drive at the root of the target folder,
                        // not on the drive holding LocalFolderPath.
                        DriveInfo driveInfo = new DriveInfo(file.Directory.Root.FullName);
                        long freeSpace;

                        if (model.UseP2P && this.AgentService.AgentConfiguration.P2pStatus)
                        {
                            Logger.GetLogger(this).Info("Check free space for p2p mode");
                            freeSpace = model.Size + neededSize;
                        }
                        else
                        {
                            Logger.GetLogger(this).Info(string.Format("Check free space for direct dl mode; model.UseP2P => {0}; this.AgentService.AgentConfiguration.P2pStatus => {1}", model.UseP2P, this.AgentService.AgentConfiguration.P2pStatus));
                            freeSpace = neededSize;
                        }

                        Logger.GetLogger(this).Info(string.Format("Need {0}, available {1}", freeSpace, driveInfo.AvailableFreeSpace));
                        result = (driveInfo.AvailableFreeSpace > freeSpace);

                        if (result)
                        {
                            Logger.GetLogger(this).Info("Enough free space to DL the file");
                        }
                        else
                        {
                            Logger.GetLogger(this).Error("There is not enough free space to DL the file");
                        }
                    }
                }
                catch (ArgumentException)
                {
                    // Can't check download size in advance.
                    Logger.GetLogger(this).Warn("Cant check size of the file, download it without any control");
                    // An ArgumentException while building the FileInfo or DriveInfo is treated as
                    // cannot measure, and the download is allowed. Any other exception is caught
                    // below and leaves the result false.
                    result = true;
                }
                catch (Exception ex)
                {
                    Logger.GetLogger(this).Error("There were an error during the process used to check the free space");
                    Logger.GetLogger(this).Error(ex);
                }
            }
            else
            {
                Logger.GetLogger(this).Error("We can't check the free space, the model is null.");
            }

            return result;
        }

        /// <summary>
        /// Upload file
        /// </summary>
        /// <param name="command">UploadCommand</param>
        /// <returns>Result of the UploadDispatcher</returns>
        private IModel UploadCommands(UploadCommand command)
        {
            // Hands a non-null upload command to a new UploadDispatcher and returns its result; a
            // null command returns null.
            Logger.GetLogger(this).Info("Execute download command");

            IModel result = null;
            if (command != null)
            {
                result = new UploadDispatcher(this.AgentService).Do(command);
                Logger.GetLogger(this).Debug("DownloadCommands result != null => " + (result != null));
            }

            return result;
        }

        // Runs the startup steps in a fixed order: the install-screen startup command, the write
        // filter startup hook, the manager address refresh from DNS, then the automatic software
        // update. The result is the command model when a current write filter exists, a ModelError
        // when none does, or null if that step throws. It is replaced by the update's result
        // whenever automatic update is enabled.
        private IModel LaunchStartupCommands(LaunchStartupCommands launchStartupCommands)
        {
            Logger.GetLogger(this).Info("Begin LaunchStartupCommands(LaunchStartupCommands launchStartupCommands)");

            IModel result = null;

            // install screen
            this.AgentService.ExecuteCommand(new InstallScreenStartupCommand());

            // Write filter event
            Logger.GetLogger(this).Debug("Begin set event for write filter");
            try
            {
                // Exceptions in this step are only logged, so the DNS and update steps still run.
                IAdapterWriteFilter wf = AdapterFactory.GetInstance().GetCurrentWriteFilter(this.AgentService);

                if (wf != null)
                {
                    wf.WriteFilterStartupCommand();
                    // The command model counts as success only when a current write filter exists
                    // and its startup hook ran.
                    result = launchStartupCommands.Model;
                }
                else
                {
                    result = new ModelError { MessageNumber = 1060876, Message = "No write filter activated" };
                }
            }
            catch (Exception exception)
            {
                Logger.GetLogger(this).Error(exception);
            }

            Logger.GetLogger(this).Debug("End set event for write filter");


            // verify DNS
            if (this.AgentService.AgentInfo.IsLocalServer && this.AgentService.AgentConfiguration.DNSNameEnabled)
            {
                // The DNS step runs only for a local-server agent with DNS naming enabled. It
                // reads the first CNAME answer for DNSName.
                try
                {
                    LookupClient client = new LookupClient();

                    var queryResult = client.Query(this.AgentService.AgentConfiguration.DNSName, QueryType.CNAME, QueryClass.IN);
                    var cnameRecord = queryResult.Answers.CnameRecords().FirstOrDefault();
                    if (cnameRecord != null)
                    {
                        string dnsManagerUrl = cnameRecord.CanonicalName.Value;

                        if (dnsManagerUrl.EndsWith("."))
                        {
                            dnsManagerUrl = dnsManagerUrl.Remove(dnsManagerUrl.Length - 1, 1);
                            dnsManagerUrl = "https://" + dnsManagerUrl;

                            this.AgentService.AgentConfiguration.UpdateManagerUrl(dnsManagerUrl);

                            Logger.GetLogger(this).Info("Update manager address with value from DNS Name : {0}", dnsManagerUrl);

                            // After the new URL is stored, the communication provider is reset and
                            // then the executor's manager communication is refreshed, in that
                            // order.
                            Communication.ResetCommunicationProvider();
                            this.AgentService.RefreshManagerCommunication();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.GetLogger(this).Error("Error on set manager address from dns name.", ex);
                }
            }


            // Check software update
            if (this.AgentService.AgentConfiguration.FtpUpdateAutoEnabled)
            {
                // UpdateEngine takes an IAgentService, and the executor is cast with as, so an
                // executor without that interface passes null. The update result replaces whatever
                // the write filter step produced.
                UpdateEngine update = new UpdateEngine(this.AgentService as Miletia.Common.Agent.IAgentService, false);
                result = update.DoUpdate(null);
            }

            Logger.GetLogger(this).Info("End LaunchStartupCommands(LaunchStartupCommands launchStartupCommands)");
            return result;
        }

        private bool IsLocalServer()
        {
            Logger.GetLogger(this).Debug("Get Uri manager");
            Uri uriManager = this.AgentService.AgentConfiguration.ManagerHandlerURL;
            Logger.GetLogger(this).Debug("uriManager.Host: {0}", uriManager.Host);

            return uriManager.Host == "localhost" || uriManager.Host == "127.0.0.1" || uriManager.Host == "";
        }

        // Asks the executor, cast directly to IAgentService, to unlist the agent, then echoes the
        // command model. The direct cast throws InvalidCastException if the executor lacks that
        // interface.
        private IModel UnlistmentCommand(UnlistmentCommand command)
        {
            ((IAgentService)this.AgentService).UnlistAgent();
            return command.Model;
        }

        // Puts the agent into persistent mode. If it is not there yet, PreparePersistance runs
        // first. When no write filter is active, a WriteFilterState.xml marker and the saved shell
        // are created, and a requested reboot ends the call early. Otherwise, or without a reboot,
        // the install screen may be launched, the thread sleeps ten seconds, and the shared
        // ParamWatcher starts unless the manager is a local server.
        private IModel StartPersistantMode(StartPersistantModeCommand command)
        {
            //Check that the agent isn't already in persistance.
            Logger.GetLogger(this).Info("StartPersistance mode");
            if (!this.AgentService.AgentInfo.IsInPersistance)
            {
                Logger.GetLogger(this).Debug("Agent isn't in persitance, we can start persistance");
                //Prepare install process
                //Check if we need to prepare install process, if the prepare install process has already been done, we have here only a reboot
                this.PreparePersistance();

                // The empty marker is created only when both the write filter flag and an existing
                // marker are absent, so a state file left by PreparePersistance is never
                // overwritten.
                if (!this.AgentService.AgentInfo.WriteFilterState && !File.Exists(Path.Combine(this.AgentService.AgentConfiguration.ParamPath, "WriteFilterState.xml")))
                {
                    Logger.GetLogger(this).Debug("Write filter is disabled or uninstalled, create fake writefilterstate.xml and AutologonState.xml");
                    // The marker is created empty, and the using block closes its handle at once.
                    using (File.Create(Path.Combine(this.AgentService.AgentConfiguration.ParamPath, "WriteFilterState.xml"))) { }
                    IInstallScreen installScreen = AdapterFactory.GetInstance().GetInstallScreen(this.AgentService);
                    if (installScreen != null)
                    {
                        // The shell reported by the install screen becomes DefaultShell, and
                        // ShellUtils then records it under ParamPath.
                        this.AgentService.AgentInfo.DefaultShell = installScreen.GetShell();
                    }

                    Logger.GetLogger(this).Debug("this.AgentService.AgentInfo.DefaultShell : {0}", this.AgentService.AgentInfo.DefaultShell);
                    ShellUtils.ChangeSavedShellValue(this.AgentService.AgentInfo.DefaultShell, this.AgentService.AgentConfiguration.ParamPath);
                }

                if (command.Model != null && command.Model.Reboot)
                {
                    // With Reboot requested, the method returns right after issuing the reboot,
                    // skipping the install screen, the wait and the watcher.
                    this.AgentService.ExecuteCommand(new PowerManagementCommand() { Model = new PowerManagementModel { ShutDown = ShutDown.Reboot } });
                    return command.Model;
                }
            }

            // Launch install screen enable when there is no wirte filter
            if (command.Model != null && !command.Model.Reboot && command.Model.DisplayInstallScreen && !this.AgentService.AgentInfo.WriteFilterState)
            {
                // The install screen is launched only when no reboot was asked,
                // DisplayInstallScreen is set, no write filter is active and the screen is not
                // already visible. It goes through the executor as a LaunchInstallScreenCommand
                // with ReplaceShell true.
                IInstallScreen installScreen = AdapterFactory.GetInstance().GetInstallScreen(this.AgentService);
                if (installScreen != null && !installScreen.IsVisible())
                {
                    IModel result = this.AgentService.ExecuteCommand(new LaunchInstallScreenCommand() { Model = new LaunchInstallScreenModel { ReplaceShell = true } }).ResponseValue;
                    // No save just reboot
                    if (!(result is IModelCommand))
                    {
                        // Any response that is not an IModelCommand, such as an error or null,
                        // triggers a soft reboot.
                        this.AgentService.ExecuteCommand(new PowerManagementCommand() { Model = new PowerManagementModel { ShutDown = ShutDown.SoftReboot } });
                    }
                }
            }

            //Wait 10 sec to ensure that the roundkeeper is stopped.
            Thread.Sleep(10000);

            // The ten-second sleep above blocks the calling thread before this point. The watcher
            // is skipped for a local server; otherwise it is created once and reused, so repeated
            // calls restart the same instance.
            if(!this.AgentService.AgentInfo.IsLocalServer)
            {
                if (paramWatcher == null)
                {
                    paramWatcher = new ParamWatcher(this.AgentService as Miletia.Common.Agent.IAgentService);
                }

                paramWatcher.StartWatch();
            }            

            Logger.GetLogger(this).Info("End StartPersistantMode");
            return command.Model;
        }

        // Leaves persistent mode. After a ten-second pause it clears IsInPersistance, stops the
        // shared watcher and hides the install screen using the model's Shell. If a write filter
        // is still active it returns ModelNotExecuted and does nothing more. Otherwise, unless
        // HasStartupCommand is set, it either restores the saved write filter or deletes the state
        // marker, then restarts the previous shell or reboots.
        private IModel EndPersistantMode(EndPersistantModeCommand command)
        {
            //Wait 10 sec to ensure that the roundkeeper is stopped.
            Thread.Sleep(10000);
            // command.Model must be non-null unless WriteFilterState is set, because
            // HasStartupCommand is read from it below.
            IModel result = command.Model;

            this.AgentService.AgentInfo.IsInPersistance = false;

            if (paramWatcher != null && !this.AgentService.AgentInfo.IsLocalServer)
            {
                paramWatcher.StopWatch();
            }            

            // Kill install screen
            this.HideInstallScreen(command.Model);

            if (this.AgentService.AgentInfo.WriteFilterState)
            {
                result = new ModelNotExecuted { MessageNumber = 1060877, Message = "WriteFilter is enable, EndPersistant Command wasn't executed." };
            }
            else if (!command.Model.HasStartupCommand)
            {
                // RestoreWriteFilter chooses between re-enabling the filter recorded before the
                // install and just discarding the marker file.
                if (command.Model.RestoreWriteFilter)
                {
                    Logger.GetLogger(this).Debug("Restore write filter State");

                    // Write filter was enabled before install : restore writefilter state
                    ICommand<IModelCommand> commandToexecute = null;
                    // GetWriteFilterType reads and deletes WriteFilterState.xml. NONE means no
                    // readable file, in which case the type sent in the model is used.
                    string writeFilterType = this.GetWriteFilterType();

                    // No file found, get wf type in the command.
                    if (writeFilterType == "NONE")
                    {
                        Logger.GetLogger(this).Debug("No file found for restoring write filter, use model wf type");
                        writeFilterType = command.Model.WriteFilterType;
                    }

                    Logger.GetLogger(this).Debug("Restore write filter : {0}", writeFilterType);

                    // Only EWF, FBWF and UWF are known. Any other string builds no command and
                    // leaves Reboot as it was.
                    switch (writeFilterType)
                    {
                        case "EWF":
                            commandToexecute = new WriteFilterEWFCommand { Model = new WriteFilterEWFModel { ActionExtended = WriteFilterEWFActions.Enable } };
                            break;
                        case "FBWF":
                            commandToexecute = new WriteFilterFBWFCommand { Model = new WriteFilterFBWFModel { ActionExtended = WriteFilterFBWFActions.Enable } };
                            break;
                        case "UWF":
                            commandToexecute = new WriteFilterUWFCommand { Model = new WriteFilterUWFModel { ActionExtended = WriteFilterUWFActions.Enable } };
                            break;
                        default:
                            break;
                    }

                    if (commandToexecute != null)
                    {
                        Logger.GetLogger(this).Debug("Execute command write filter");
                        this.AgentService.ExecuteCommand(commandToexecute);
                        // Re-enabling a filter forces Reboot, so the branch below reboots instead
                        // of restarting the shell.
                        command.Model.Reboot = true;
                    }
                }
                else
                {
                    FileInfo wfStateFile = new FileInfo(Path.Combine(this.AgentService.AgentConfiguration.ParamPath, "WriteFilterState.xml"));
                    if (wfStateFile.Exists)
                    {
                        // Without a restore, the marker is removed so the next preparation starts
                        // from a clean ParamPath.
                        wfStateFile.Delete();
                    }
                }

                // Without a reboot, the install screen is killed and the current shell restarted;
                // if the restart reports failure, a soft reboot follows.
                if (!command.Model.Reboot)
                {
                    // Back to previous shell
                    IInstallScreen installScreen = AdapterFactory.GetInstance().GetInstallScreen(this.AgentService);
                    if (installScreen != null)
                    {
                        installScreen.KillInstallScreen();
                        if (!installScreen.StartCurrentShell(true))
                        {
                            // Reboot
                            this.AgentService.ExecuteCommand(new PowerManagementCommand() { Model = new PowerManagementModel { ShutDown = ShutDown.SoftReboot } });
                        }
                    }
                }
                else
                {
                    // WriteFilterState was already false on entry to this branch, so the reboot is
                    // skipped only if that state changed while the restore command ran.
                    if (!this.AgentService.AgentInfo.WriteFilterState)
                    {
                        Logger.GetLogger(this).Info("Reboot client");
                        // Reboot
                        this.AgentService.ExecuteCommand(new PowerManagementCommand() { Model = new PowerManagementModel { ShutDown = ShutDown.Reboot } });
                    }
                }
            }

            return result;
        }

        // Hides the install screen only when one exists and is active. It passes the model's Shell
        // when that is non-empty, or null otherwise, together with ParamPath.
        private void HideInstallScreen(EndPersistantModeModel model = null)
        {
            IInstallScreen installScreen = AdapterFactory.GetInstance().GetInstallScreen(this.AgentService);
            if (installScreen != null)
            {
                if (installScreen.IsInstallScreenActivate())
                {
                    if(model != null && !string.IsNullOrEmpty(model.Shell))
                    {
                        installScreen.HideInstallScreen(model.Shell, this.AgentService.AgentConfiguration.ParamPath);
                    }
                    else
                    {
                        installScreen.HideInstallScreen(null, this.AgentService.AgentConfiguration.ParamPath);
                    }


                }
            }
        }

        // Returns the write filter type saved in WriteFilterState.xml under ParamPath, or NONE.
        // The file is read as a serialized WriteFilterFBWFCommand whatever the filter type, and
        // its Model.Type is taken. The file is then deleted even if it could not be interpreted,
        // so the saved type can be read only once. ParamPath is created if missing, and any
        // exception is logged and yields NONE.
        private string GetWriteFilterType()
        {
            string result = "NONE";
            try
            {
                DirectoryInfo paramDirectory = new DirectoryInfo(this.AgentService.AgentConfiguration.ParamPath);
                if (!paramDirectory.Exists)
                {
                    paramDirectory.Create();
                }

                FileInfo[] files = paramDirectory.GetFiles();
                Logger.GetLogger(this).Debug("Files.length = " + files.Length);
                if (files.Length > 0)
                {
                    foreach (FileInfo file in files)
                    {
                        if (file.Name == "WriteFilterState.xml")
                        {
                            Logger.GetLogger(this).Debug("deserialize write filter state");
                            using (FileStream st = new FileStream(file.FullName, FileMode.Open))
                            {
                                WriteFilterFBWFCommand stateWF = Serializer.GetSerializer().DeSerialize(st) as WriteFilterFBWFCommand;
                                if (stateWF != null && stateWF.Model != null)
                                {
                                    result = stateWF.Model.Type;
                                }
                                else
                                {
                                    if (stateWF == null)
                                    {
                                        Logger.GetLogger(this).Warn("Serialized command isn't a WriteFilterFBWFCommand");
                                    }
                                    else if (stateWF.Model == null)
                                    {
                                        Logger.GetLogger(this).Warn("Model of the command is null");
                                    }
                                }
                            }

                            Logger.GetLogger(this).Debug("DELETE WriteFilterState.xml, agent is in persistance: {0}", this.AgentService.AgentInfo.IsInPersistance);
                            // Deleting after the using block lets the stream close before the file
                            // is removed.
                            file.Delete();
                            break;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.GetLogger(this).Error(exception);
            }

            return result;
        }


        // Collects the current configuration as four query commands: plugin inventory, agent
        // configuration, write filter info and file transfer limits. Each is produced by
        // Utils.ProcessCommand with a null model. Any that come back null are left out, so the
        // list may hold fewer than four entries.
        public IList<ICommand<IModelCommand>> GetConfiguration()
        {
            IList<ICommand<IModelCommand>> commands = new List<ICommand<IModelCommand>>();

            // Process plugins inventory
            PluginInventoryCommand pluginCommands = global::Miletia.Common.Utils.Utils.ProcessCommand<PluginInventoryCommand, PluginInformationsModel>(this, null);
            if (pluginCommands != null)
            {
                commands.Add(pluginCommands);
            }

            // Process agent configuration
            AgentConfigurationCommand agentCommands = global::Miletia.Common.Utils.Utils.ProcessCommand<AgentConfigurationCommand, AgentConfigurationModel>(this, null);
            if (agentCommands != null)
            {
                commands.Add(agentCommands);
            }

            // Process write filter configuration
            WriteFilterInfoCommand wfCommands = global::Miletia.Common.Utils.Utils.ProcessCommand<WriteFilterInfoCommand, IModelList<WriteFilterModel>>(this, null);
            if (wfCommands != null)
            {
                commands.Add(wfCommands);
            }

            // Process file transfer configuration
            FileTransferConfigurationCommand fileTransferCommands = global::Miletia.Common.Utils.Utils.ProcessCommand<FileTransferConfigurationCommand, FileTransferConfigurationModel>(this, null);
            if (fileTransferCommands != null)
            {
                commands.Add(fileTransferCommands);
            }

            return commands;
        }

        // Acts only when a write filter is enabled. It checks ParamPath for the AutologonState and
        // WriteFilterState XML markers, and treats a partial set as corrupt by deleting every XML
        // file there. Then, if no write filter marker exists or the filter's NextState is set, the
        // state is saved and the filter disabled. If no autologon marker exists, the install
        // screen is shown. Exceptions are logged and swallowed.
        public void PreparePersistance()
        {
            // if the write filter is present and enabled (of the server part)
            if (this.AgentService.AgentInfo.WriteFilterState)
            {
                Logger.GetLogger(this).Info("Install Processus Preparation");
                try
                {
                    Logger.GetLogger(this).Debug("Get param path directory");
                    DirectoryInfo paramDirectory = new DirectoryInfo(this.AgentService.AgentConfiguration.ParamPath);

                    if (!paramDirectory.Exists)
                    {
                        paramDirectory.Create();
                    }

                    bool hasAutologonFile = false;
                    bool hasWriteFilterFile = false;

                    string[] paramFilesList = Directory.GetFiles(this.AgentService.AgentConfiguration.ParamPath, "*.xml");

                    Logger.GetLogger(this).Debug("{0} File in miletia param folder", paramFilesList.Length);
                    foreach (string file in paramFilesList)
                    {
                        // Matching is by substring of the full path, so any XML file whose path
                        // contains the marker text counts.
                        if (file.Contains("AutologonState"))
                        {
                            hasAutologonFile = true;
                        }

                        if (file.Contains("WriteFilterState"))
                        {
                            hasWriteFilterFile = true;
                        }
                    }

                    Logger.GetLogger(this).Debug("hasAutologonFile: {0}", hasAutologonFile);
                    Logger.GetLogger(this).Debug("hasWriteFilterFile: {0}", hasWriteFilterFile);

                    // Example: a WriteFilterState file without AutologonState causes both flags to
                    // reset and the full preparation to run, as if neither file had existed.
                    if (!hasAutologonFile || !hasWriteFilterFile)
                    {
                        Logger.GetLogger(this).Warn("Bad combination of file, delete all file in the folder and apply the normal process");

                        foreach (string file in paramFilesList)
                        {
                            File.Delete(file);
                        }

                        hasWriteFilterFile = false;
                        hasAutologonFile = false;
                    }

                    Logger.GetLogger(this).Debug("start Prepare install process");
                    // NextState is read only when a marker already exists; short-circuit
                    // evaluation skips the query otherwise.
                    if (!hasWriteFilterFile || ((WriteFilterModel)this.GetWriteFilterInfo()).NextState)
                    {
                        Logger.GetLogger(this).Debug("applying Write filter param");
                        IAdapterWriteFilter wf = AdapterFactory.GetInstance().GetCurrentWriteFilter(this.AgentService);

                        // WriteFilter state
                        Logger.GetLogger(this).Debug("Call Save Write filter state");
                        // The state is saved before disabling, so the recorded state is the one in
                        // force before the change.
                        this.SaveWriteFilterState(wf);

                        // Disable write filter
                        Logger.GetLogger(this).Debug("Disable write filter");
                        if (wf != null)
                        {
                            wf.DisableWriteFilter();
                        }
                    }

                    if (!hasAutologonFile)
                    {
                        Logger.GetLogger(this).Debug("Applying autologon & install screen param");

                        Logger.GetLogger(this).Debug("Show Install screen");
                        IInstallScreen installScreen = AdapterFactory.GetInstance().GetInstallScreen(this.AgentService);

                        if (installScreen != null)
                        {
                            // The install screen is shown with true and ParamPath, and only when
                            // no autologon marker exists.
                            installScreen.ShowInstallScreen(true, this.AgentService.AgentConfiguration.ParamPath);
                        }
                    }
                    else
                    {
                        Logger.GetLogger(this).Debug("Prepare install already done");
                    }
                }
                catch (Exception exception)
                {
                    Logger.GetLogger(this).Error(exception);
                }
            }
        }

        // Public shortcut for ManageWriteFilter with CurrentState; a null result is only logged
        // and then returned.
        public IModel GetWriteFilterInfo()
        {
            Logger.GetLogger(this).Info("Get writefilter info");
            WriteFilterCommand commandGetWf = new WriteFilterCommand();
            commandGetWf.Model = new WriteFilterModel { Action = WriteFilterActions.CurrentState };
            IModel result = this.ManageWriteFilter(commandGetWf);

            if (result == null)
            {
                Logger.GetLogger(this).Error("Error during GetWriteFilterInfo()");
            }

            return result;
        }

        // Saves through the given adapter. Any exception, including one from a null adapter, is
        // logged and swallowed, so the disable step that follows still runs.
        private void SaveWriteFilterState(IAdapterWriteFilter adapterWriteFilter)
        {
            try
            {
                adapterWriteFilter.SaveWriteFilterState();
            }
            catch (Exception exception)
            {
                Logger.GetLogger(this).Error(exception);
            }
        }
        #region IAdapterTransfer

        // Upload without a web command GUID; Guid.Empty goes into the commandguid parameter of a
        // generated URL.
        public IModel UploadFile(IModelTransfer model)
        {
            return UploadFile(model, Guid.Empty);
        }

        /// <summary>
        /// Upload file with a Web GUID
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public IModel UploadFile(ICommandTransfer<IModelTransfer> command)
        {
            // Passes the command's WebGuid so a generated upload URL is tied to that web command.
            return UploadFile(command.Model, command.WebGuid);
        }


        /// <summary>
        /// Upload file
        /// </summary>
        /// <param name="model">Upload informations</param>
        /// <param name="webGuid">Guid used for the web interface</param>
        /// <returns>IModelTransfer populated with guid resource</returns>
        private IModel UploadFile(IModelTransfer model, Guid webGuid)
        {
            // Copies the caller's transfer model into a fresh UploadModel, fills in a default Path
            // when it is empty, and runs it through the executor. On an UploadModel response the
            // results are copied back into the caller's model, which is returned. Any other
            // response, such as an error, is returned instead.
            IModel result = model;
            UploadCommand commandUpload = new UploadCommand();
            commandUpload.Model = GetTransfertModel<UploadModel>(model);

            if (string.IsNullOrEmpty(commandUpload.Model.Path))
            {
                Uri uri = this.AgentService.AgentConfiguration.ManagerHandlerURL;
                commandUpload.Model.Path = string.Format("{0}://{1}:{2}/{3}/?resumable=1&commandguid={4}&agentguid={5}",
                    uri.Scheme,
                    uri.Host,
                    uri.Port,
                    "upload",
                    webGuid,
                    this.AgentService.AgentInfo.AgentIdentifier);
            }

            // Double quotes are stripped from TargetPath, which must be non-null here.
            commandUpload.Model.TargetPath = commandUpload.Model.TargetPath.Replace("\"", "");
            IModel tempResult = this.AgentService.ExecuteCommand(commandUpload).ResponseValue;
            UploadModel uploadModel = tempResult as UploadModel;

            if (uploadModel != null)
            {
                GetTransfertModel(model, uploadModel);
            }
            else
            {
                result = tempResult;
            }

            return result;
        }

        /// <summary>
        /// DownloadFile
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public IModel DownloadFile(ICommandTransfer<IModelTransfer> command)
        {
            // Delegates to the model overload, so the command's WebGuid plays no part in
            // downloads.
            return this.DownloadFile(command.Model);
        }

        /// <summary>
        /// Download file
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public IModel DownloadFile(IModelTransfer model)
        {
            IModel result = model;
            DownloadCommand downloadCommand = new DownloadCommand();
            downloadCommand.Model = GetTransfertModel<DownloadModel>(model);

            if (string.IsNullOrEmpty(downloadCommand.Model.Path))
            {
                Uri uri = this.AgentService.AgentConfiguration.ManagerHandlerURL;
                downloadCommand.Model.Path = string.Format("{0}://{1}:{2}/{3}/{4}", uri.Scheme, uri.Host, uri.Port, "download", model.RessourceId);
            }

            downloadCommand.Model.TargetPath = downloadCommand.Model.TargetPath.Replace("\"", "");
            IModel tempResult = this.AgentService.ExecuteCommand(downloadCommand).ResponseValue;
            DownloadModel downloadModel = tempResult as DownloadModel;

            if (downloadModel != null)
            {
                GetTransfertModel(model, downloadModel);
            }
            else
            {
                result = tempResult;
            }

            return result;
        }

        // Copies the transfer fields from model into modelOut in place. Message is not among them,
        // so only MessageNumber and MessageParams carry status across.
        private void GetTransfertModel(IModelTransfer modelOut, IModelTransfer model)
        {
            modelOut.Hash = model.Hash;
            modelOut.Name = model.Name;
            modelOut.Path = model.Path;
            modelOut.ResourceGuid = model.ResourceGuid;
            modelOut.RessourceId = model.RessourceId;
            modelOut.Size = model.Size;
            modelOut.TargetPath = model.TargetPath;

            modelOut.MessageNumber = model.MessageNumber;
            modelOut.MessageParams = model.MessageParams;
            modelOut.UseP2P = model.UseP2P;

        }

        // Creates a new T and fills it through the copying overload; T must have a public
        // parameterless constructor.
        private T GetTransfertModel<T>(IModelTransfer model) where T : class, IModelTransfer, new()
        {
            T modelOut = new T();
            GetTransfertModel(modelOut, model);

            return modelOut;
        }
        #endregion IAdapterTransfer

        /// <summary>
        /// Launche install screen
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        private IModel LockScreenManagement(global::Miletia.Common.Commands.InstallScreen.LockScreenCommand command)
        {
            // Shows or hides the lock screen depending on ShowLockScreen. Showing reuses
            // LaunchInstallScreen with the model's ReplaceShell and returns the model unless an
            // IModelError came back. Hiding hides the install screen with RestoreShell, kills it
            // and restarts the current shell, with a soft reboot when that restart fails. A null
            // model is returned unchanged.
            global::Miletia.Common.Models.InstallScreen.LockScreenModel model = command.Model;
            IModel result = model;

            if (model != null)
            {
                if (model.ShowLockScreen)
                {
                    result = this.LaunchInstallScreen(new LaunchInstallScreenCommand() { Model = new LaunchInstallScreenModel { ReplaceShell = model.ReplaceShell } });
                    // A null from LaunchInstallScreen, which happens when no install screen
                    // exists, is not an IModelError, so the model is still returned.
                    if (!(result is IModelError))
                    {
                        result = model;
                    }
                }
                else
                {
                    this.HideInstallScreen(new EndPersistantModeModel() { Shell = model.RestoreShell});

                    // Back to previous shell
                    IInstallScreen installScreen = AdapterFactory.GetInstance().GetInstallScreen(this.AgentService);
                    // The null-conditional call skips the kill when the factory returns no install
                    // screen, and the shell restart below is skipped the same way.
                    installScreen?.KillInstallScreen();

                    if (installScreen != null && !installScreen.StartCurrentShell(true))
                    {
                        // Reboot
                        this.AgentService.ExecuteCommand(new PowerManagementCommand() { Model = new PowerManagementModel { ShutDown = ShutDown.SoftReboot } });
                    }
                }
            }

            return result;
        }
    }
}
