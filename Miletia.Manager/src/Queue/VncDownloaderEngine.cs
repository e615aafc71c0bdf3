/*
 * Queues Windows agents for automatic install or update of the remote-viewing package and builds
 * the commands sent to each agent. CheckEntry runs the gating checks and adds an element per
 * agent. Publish then appends a package deploy, a sleep and a remote-services refresh, recording
 * each command's web GUID in the element's acknowledgement dictionary. Ack flags those GUIDs,
 * ProcessResponse removes them, and once none remain TerminateProcess drops the element, ends its
 * file-download entry and, if the queue is empty, fetches more devices. InitFileUpdaters picks the
 * installer file on disk and sets the static version numbers the checks compare against.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Timers;
using Miletia.AndroidDevicesManagement;
using Miletia.Async;
using Miletia.Async.EventArgs;
using Miletia.BaseConfiguration;
using Miletia.Common.Command;
using Miletia.Common.Commands;
using Miletia.Common.Commands.Common;
using Miletia.Common.Commands.GeneralConfiguration;
using Miletia.Common.Logging;
using Miletia.Common.Manager.CustomTaskEngine;
using Miletia.Common.Models;
using Miletia.Common.Models.ApplicationConfiguration;
using Miletia.Common.Models.Common;
using Miletia.Common.Models.GeneralConfiguration;
using Miletia.Common.Utils;
using Miletia.Dao;
using Miletia.Dao.Repository;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.File;
using Miletia.Dao.Repository.WebManager;
using Miletia.Dao.Wrapper;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.File;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Manager.Common.Domain.RemoteServices;
using Miletia.Manager.Common.Domain.RemoteServices.ReadOnly;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Models;
using Miletia.Manager.Common.Utils;
using Miletia.ManagerMqtt;
using Miletia.FileTransfer.Queue;
using Miletia.FileTransfer.Utils;
using ShellCommandResponse = Miletia.Manager.Common.Domain.Tasks.ShellCommandResponse;

namespace Miletia.Manager.Queue
{
    public class VncDownloaderEngine : BaseCustomTaskEngine<VncDownloaderEngine, VncDownloaderEngineSettings>, ICustomTaskEnginePublisher
    {
        /// <summary>
        /// Backing field for the singleton. LazyInitializer may run the factory more than once
        /// under a race, but only one instance is ever stored and returned.
        /// </summary>
        private static VncDownloaderEngine _vncDownloaderEngineInstance;

        public static VncDownloaderEngine Instance
        {
            get
            {
                return LazyInitializer.EnsureInitialized(ref _vncDownloaderEngineInstance, () => new VncDownloaderEngine());
            }
        }

        /// <summary>
        /// Used both as the unique file name in the file engine table and as the prefix of the disk
        /// search pattern, e.g. "VNC_Packagex86*.wpp".
        /// </summary>
        public static readonly string VNCFileName32b = "VNC_Packagex86";
        public static readonly string FolderName = "VNC";
        public static readonly string VNCFileName64b = "VNC_Packagex64";

        /// <summary>
        /// Set by InitFileUpdaters to the chosen file's version, or to an empty string when no
        /// usable file exists. A value that does not parse as a Version leaves no engine version
        /// for that architecture in CheckIfAgentNeedsProViewerUpdate.
        /// </summary>
        public static string VersionNumber64bit { get; set; }
        public static string VersionNumber32bit { get; set; }

        /// <summary>
        /// Gates CheckEntry through CheckIfQueueCanAcceptEntries. It is loaded from configuration
        /// in the constructor and changed at runtime by SwitchEnabledState.
        /// </summary>
        public bool Enabled { get; set; }

        private readonly IWrapperAdapterFactory adapterFactory = new WrapperAdapterFactory();

        private static readonly string WindowsExtension = ".wpp";

        /// <summary>
        /// These GUIDs tag the three published commands. They become the keys of each element's
        /// WebGuidsAck, which lets Ack and ProcessResponse match agent replies back to this engine.
        /// </summary>
        private static readonly Guid DeployCommandEngineGuid = new Guid("88d23267-ba27-494c-8acb-7eef761dad79");
        private static readonly Guid SleepBeforeRefreshEngineGuid = new Guid("ccb9eb79-675d-445f-8d22-96e390733d31");
        private static readonly Guid RefreshVncDataEngineGuid = new Guid("5c182634-53a9-47d1-9531-9f2106a8c21a");
        /// <summary>
        /// A single static lock shared by every element's WebGuidsAck dictionary, so all reads and
        /// writes of those dictionaries in this class take it.
        /// </summary>
        private static readonly object lockAckDictionary = new object();
        /// <summary>
        /// Agents reporting a DeviceAgentVersion below 2.24.0 are refused by
        /// CheckIfAgentNeedsProViewerUpdate.
        /// </summary>
        public static readonly Version AgentVersionMinimumNumber = new Version(2, 24, 0);

        /// <summary>
        /// Enabled is true only when the setting parses as a bool and is true. A missing or
        /// unparsable value leaves configEnabled false, so the engine starts disabled.
        /// </summary>
        private VncDownloaderEngine() : base(new VncDownloaderEngineSettings())
        {
            bool configEnabled;
            var parsed = bool.TryParse(DaoManagerConfiguration.GetConfig("AUTOMATIC_UPDATE_VNC"), out configEnabled);
            Enabled = parsed & configEnabled;
        }

        /// <summary>
        /// Refills the queue with devices that the last-pulse data reports as ready, passing
        /// Settings.MqttLoad and the 64-bit engine version to the query. Each device goes through
        /// CheckEntry with creation allowed, so every gating check still applies and refused
        /// devices get nothing. A failed MQTT publish for one device is swallowed and the loop
        /// continues with the next.
        /// </summary>
        private void ProceedDevicesWithMqttWithoutProViewer(IDaoContext context)
        {
            var daoLastPulse = context.Create<DaoLastPulse>();
            var deviceIds = daoLastPulse.GetDevicesReadyNeedProViewerInstallOrUpdate(Settings.MqttLoad, VersionNumber64bit);
            if (deviceIds != null && deviceIds.Count > 0)
            {
                LogInfo("DevicesWithoutProViewerAndWithMqttConnectedAndOnline", "agent found ready to update nb", deviceIds.Count.ToString());
                foreach (var deviceId in deviceIds)
                {
                    LogDebug(deviceId.ToString(), "agent is ready to update proViewer");
                    var queueIdentifier = new CustomTaskEngineIdentifier { Id = deviceId };
                    // CheckEntry also returns an element that was already queued, so such a device
                    // is sent another agent sync as well.
                    var vncAgentElement = CheckEntry(context, queueIdentifier, true) as VncDownloaderElement;
                    if (vncAgentElement != null)
                    {
                        try
                        {
                            // Sends the agent version and identifier stored on the element.
                            // AgentVersion stays unset when the agent's version string did not
                            // parse.
                            MqttEngine.GetInstance().PublishAgentSync(vncAgentElement.AgentVersion, vncAgentElement.Identifier, null);
                        }
                        catch (MqttNotAvailableException) { }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the deploy command for the installer that matches the element's architecture. The
        /// model carries the file's id, size and checksum, and peer-to-peer transfer is off. The
        /// agent and file are then registered with FileDownloadEngine so the file download is
        /// tracked alongside this element, and the deploy GUID is added to the element's
        /// acknowledgement dictionary.
        /// </summary>
        private PackageDeployCommand GetDeployPackageCommandForProViewer(VncDownloaderElement vncAgentElement, IDaoContext context)
        {
            var filePoco = GetVncInstallerFile(context, vncAgentElement.Is64bit);

            LogInfo(vncAgentElement.Id.ToString(), "deployVNCCommand is going to use the following file", filePoco.Filename);

            var model = new PackageDeployModel
            {
                RessourceId = filePoco.Id,
                Size = filePoco.Size,
                DontUpdateDataBase = true,
                Hash = filePoco.Checksum,
                UseP2P = false
            };

            var ret = new PackageDeployCommand
            {
                WebGuid = DeployCommandEngineGuid,
                IsEditable = false,
                Model = model
            };

            var identifier = new CustomTaskEngineIdentifier
            {
                Id = vncAgentElement.Id,
                FileIdentifier = filePoco.Id,
                Identifier = vncAgentElement.FileIdentifier,
            };

            // Registers the agent and file with FileDownloadEngine, creating the entry if needed.
            // TerminateProcess later ends that entry through the element's FileIdentifier. Only a
            // FileDownloadElement result lets CheckModelDownload adjust the model.
            var fileDownloadEngineElement = FileDownloadEngine.Instance.CheckEntry(context, identifier, true);
            if (fileDownloadEngineElement != null && fileDownloadEngineElement is FileDownloadElement)
            {
                FileTransferUtils.CheckModelDownload(model, vncAgentElement.Id, ((FileDownloadElement)fileDownloadEngineElement).Id);
            }

            // Add only when absent, because Dictionary.Add throws on a duplicate key. The value
            // false means the agent has not acknowledged the command yet.
            lock (lockAckDictionary)
            {
                if (!vncAgentElement.WebGuidsAck.ContainsKey(ret.WebGuid))
                {
                    vncAgentElement.WebGuidsAck.Add(ret.WebGuid, false);
                }
            }

            LogDebug(vncAgentElement.Id.ToString(), "PackageDeployCommand for proViewer is ready and configured");
            return ret;
        }

        /// <summary>
        /// Builds a wait command whose Duration is in whole seconds. Convert.ToInt32 rounds to the
        /// nearest value, so the 10-second span passed by Publish gives Duration 10.
        /// </summary>
        private SleepCommand GetSleepCommand(VncDownloaderElement vncAgentElement, TimeSpan timeSpan)
        {
            var ret = new SleepCommand
            {
                WebGuid = SleepBeforeRefreshEngineGuid,
                Model = new SleepModel
                {
                    Duration = Convert.ToInt32(timeSpan.TotalSeconds)
                }
            };
            lock (lockAckDictionary)
            {
                if (!vncAgentElement.WebGuidsAck.ContainsKey(ret.WebGuid))
                {
                    vncAgentElement.WebGuidsAck.Add(ret.WebGuid, false);
                }
            }

            LogDebug(vncAgentElement.Id.ToString(), "SleepCommand is ready and configured");
            return ret;
        }

        /// <summary>
        /// The model is empty because the agent fills it in. The agent's reply returns a
        /// RemoteServicesModel, which ProcessFoundCommandResponse uses to update the agent's remote
        /// services record.
        /// </summary>
        private RemoteServicesCommand GetRemoteServicesCommand(VncDownloaderElement vncAgentElement)
        {
            var ret = new RemoteServicesCommand
            {
                WebGuid = RefreshVncDataEngineGuid,
                Model = new RemoteServicesModel
                {

                }
            };
            lock (lockAckDictionary)
            {
                if (!vncAgentElement.WebGuidsAck.ContainsKey(ret.WebGuid))
                {
                    vncAgentElement.WebGuidsAck.Add(ret.WebGuid, false);
                }
            }

            LogDebug(vncAgentElement.Id.ToString(), "RemoteServicesCommand is ready and configured");
            return ret;
        }

        /// <summary>
        /// Looks up the installer record that AddEngineVncFileManager saved under the
        /// architecture's unique name.
        /// </summary>
        private FileBasePoco GetVncInstallerFile(IDaoContext context, bool is64Bit)
        {
            var daoFileEngine = context.Create<DaoFileEngine>();
            if (is64Bit)
            {
                return daoFileEngine.GetFromUniqueName(VNCFileName64b);
            }
            return daoFileEngine.GetFromUniqueName(VNCFileName32b);
        }

        /// <summary>
        /// Appends this engine's three commands to the task and returns true. It returns false when
        /// the task is null, when the agent has no queued element, when commands were already
        /// published, or on any error. The checks run before anything is added.
        /// </summary>
        public bool Publish(IDaoContext context, Guid id, Task task)
        {
            try
            {
                if (task == null)
                {
                    throw ExitQueueProcess(id.ToString(), "task should not be null", "PublishTaskIsNull");
                }

                var vncAgentElement = Get(id) as VncDownloaderElement;
                if (vncAgentElement == null)
                {
                    throw ExitQueueProcess(id.ToString(), "vncAgentElement element is not found", "PublishElementNotFound");
                }

                lock (lockAckDictionary)
                {
                    // Any entry, acknowledged or not, blocks a second publish. Entries are removed
                    // only by ProcessResponse, so an element can be published only once.
                    if (vncAgentElement.WebGuidsAck.Any())
                    {
                        throw ExitQueueProcess(id.ToString(), "commands were already published to the device", "PublishCommandAlreadyPublished");
                    }
                }

                //Publish
                LogDebug(id.ToString(), "start Publish DeployPackageCommandForVNC");

                var deployVNCCommand = GetDeployPackageCommandForProViewer(vncAgentElement, context);
                task.Commands.Add(deployVNCCommand);
                // The order matters: the package is deployed first, then the agent waits, then it
                // refreshes its remote services, so the refresh reports the newly installed
                // version.
                var sleepCommand = GetSleepCommand(vncAgentElement, TimeSpan.FromSeconds(10)); //le temps pour le service d'installation de terminer son travail
                task.Commands.Add(sleepCommand);
                var remoteServicesCommand = GetRemoteServicesCommand(vncAgentElement); // commande pour mettre à jour proviewer
                task.Commands.Add(remoteServicesCommand);

                return true;
            }
            catch (ExitCustomTaskEngineException exit)
            {
                LogDebug("Publish", exit.Message);
            }
            catch (Exception e)
            {
                LogError("An error occurred while publish of the VncDownloaderQueue", e);
            }

            return false;
        }

        /// <summary>
        /// Flags every GUID in webGuids that belongs to the element, then removes those GUIDs from
        /// the caller's list so that only foreign GUIDs remain. For example, [deploy, other]
        /// becomes [other], and the deploy entry is set to true. The result is the AND of the
        /// removal results.
        /// </summary>
        public bool Ack(Guid id, IList<Guid> webGuids)
        {
            var ret = true;
            try
            {
                if (webGuids == null)
                {
                    throw ExitQueueProcess(id.ToString(), "Ack webGuids value is null", "AckWebGuidsNull");
                }
                LogDebug(id.ToString(), string.Format("Ack for webGuids {0})", string.Join(" --- ", webGuids)));

                var vncAgentElement = Get(id) as VncDownloaderElement;
                if (vncAgentElement == null)
                {
                    throw ExitQueueProcess(id.ToString(), "vncAgentElement was not found during ack", "AckElementNotFound");
                }
                // Matches are collected first and removed after the loop, because removing items
                // from a list during a foreach over it throws InvalidOperationException.
                var toRemove = new List<Guid>();
                foreach (var webGuid in webGuids)
                {
                    lock (lockAckDictionary)
                    {
                        if (vncAgentElement.WebGuidsAck.ContainsKey(webGuid))
                        {
                            toRemove.Add(webGuid);
                            LogInfo(id.ToString(), "Ack of a webGuid Successful", webGuid.ToString());
                        }
                        if (vncAgentElement.WebGuidsAck.ContainsKey(webGuid))
                        {
                            // Only the flag changes here. The key stays in the dictionary until
                            // ProcessResponse removes it, so Publish still treats the commands as
                            // published.
                            vncAgentElement.WebGuidsAck[webGuid] = true;
                        }
                    }
                }
                foreach (var guid in toRemove)
                {
                    ret &= webGuids.Remove(guid);
                }
            }
            catch (ExitCustomTaskEngineException exit)
            {
                LogDebug("Ack", exit.Message);
            }
            catch (Exception e)
            {
                LogError("An error occurred while Ack", e);
            }
            return ret;
        }

        /// <summary>
        /// Returns the agent's element, creating it when allowed and the agent passes every check.
        /// Any refusal is logged and the method returns null or the element found so far. The
        /// engine and DNS checks run before the lookup, so while disabled even existing entries
        /// come back as null.
        /// </summary>
        public override ICustomTaskEngineElement CheckEntry(IDaoContext context, CustomTaskEngineIdentifier queueIdentifier, bool allowCreation = false)
        {
            ICustomTaskEngineElement ret = null;
            try
            {
                // The agent identifier is preferred for logging. The queue itself is always keyed
                // by Id.
                var agentIdentifier = (queueIdentifier.Identifier != Guid.Empty) ? queueIdentifier.Identifier.ToString() : queueIdentifier.Id.ToString();
                CheckIfQueueCanAcceptEntries(agentIdentifier);

                LogDebug(agentIdentifier, "check if the item is found in the queue");
                ret = Get(queueIdentifier.Id);
                var entryExists = ret != null;
                if (ret != null)
                {
                    LogDebug(agentIdentifier, "entry already exists");
                }
                else if (!allowCreation)
                {
                    throw ExitQueueProcess(agentIdentifier, "the entry doesn't exist and creation is not allowed", "creationNotAllowed",
                        allowCreation.ToString());
                }

                // Example: with QueueSize 50 and 50 entries, the queue counts as full. Because ret
                // is assigned before this check, an element that already exists is still returned
                // when the queue is full; only creation is refused.
                if (Settings.QueueSize <= Count())
                {
                    throw ExitQueueProcess(agentIdentifier, "the queue is full", "QueueFull", true.ToString());
                }

                if (!entryExists)
                {
                    //get agent info
                    var daoAgent = context.Create<DaoAgent>();
                    var agent = context.Transaction.Session.Load<AgentPoco>(queueIdentifier.Id);

                    //Check if VNC update is required, and add to queue if so, other exit
                    VncDownloaderElement vncElement = null;

                    // ProViewer details take precedence. The older VNC details are used only when
                    // none exist, and an agent with neither is refused below.
                    ProViewerDetailsPoco proViewerDetails = daoAgent.GetProViewerDetails(agent.Id);
                    if (proViewerDetails != null)
                    {
                        // This throws an exit exception when no install is needed, so the element
                        // is created only after every check passes.
                        CheckIfAgentNeedsProViewerUpdate(agent, agentIdentifier, queueIdentifier.HelloTime, proViewerDetails.Version, proViewerDetails.InstallTries);
                        
                        LogDebug(agentIdentifier, "VncDownloadQueue entry creation starts ");
                        vncElement = CreateElementFromAgent(agent) as VncDownloaderElement;         // add element to queue
                        // Each creation counts as one install attempt, and the count is persisted.
                        // CheckIfAgentNeedsProViewerUpdate compares it to Settings.TryInstallMax.
                        proViewerDetails.InstallTries++;
                        context.Transaction.Session.Update(proViewerDetails);
                    }
                    else
                    {
                        var vncDetails = daoAgent.GetVncDetails(agent.Id);
                        if (vncDetails != null)
                        {
                            // ServiceEmbedded is passed through. When it is false, the update
                            // check treats the package as not installed and allows the install.
                            CheckIfAgentNeedsProViewerUpdate(agent, agentIdentifier, queueIdentifier.HelloTime, vncDetails.Version, vncDetails.InstallTry, vncDetails.ServiceEmbedded);

                            
                            LogDebug(agentIdentifier, "VncDownloadQueue entry creation starts");
                            vncElement = CreateElementFromAgent(agent) as VncDownloaderElement;         // add element to queue
                            vncDetails.InstallTry++;
                            context.Transaction.Session.Update(vncDetails);
                        }
                    }
                    if (vncElement == null)
                    {
                        throw ExitQueueProcess(agentIdentifier, "the agent has no information about proViewer or VNC", "agentHasNoInformation");
                    }
                    Add(vncElement);
                    LogInfo(agentIdentifier, "element is added to the queue at queue position ", Count().ToString());
                    ret = vncElement;
                }
            }
            catch (ExitCustomTaskEngineException exit)
            {
                LogDebug("CheckEntry", exit.Message);
            }
            catch (Exception e)
            {
                LogError("An error occurred while checking the queue of the VncDownloaderQueue", e);
            }
            return ret;
        }

        /// <summary>
        /// Throws an exit exception unless the engine is enabled and the configured DNS passes
        /// NetworkTools.CheckExternalAddress and is not "localhost". The localhost comparison
        /// ignores case and surrounding spaces, and a null DNS skips it.
        /// </summary>
        private void CheckIfQueueCanAcceptEntries(string agentIdentifier)
        {
            if (!Enabled)
            {
                throw ExitQueueProcess(agentIdentifier, "usage of this queue is allowed", "VncAutomaticDownloadSet", Enabled.ToString(CultureInfo.InvariantCulture));
            }
            
            LogDebug(agentIdentifier, "usage of this queue is allowed");

            //VNC update needs your server to have its DNS external. We don't know how to host the files if it's in IP.
            var dns = DaoManagerConfiguration.GetDns();
            var check = NetworkTools.CheckExternalAddress(dns);
            if (!check || dns?.ToLower().Trim() == "localhost")
            {
                throw ExitQueueProcess(agentIdentifier, "The external address in the server settings is not valid", "external_address", dns);
            }
            LogDebug(agentIdentifier, "The external address is set in the server settings");
        }

        /// <summary>
        /// Returns normally to allow an install or update and throws an exit exception to refuse
        /// one. The checks run in this order: Windows agent, parsable agent version of at least
        /// 2.24.0, attempt limit, and inventory with operating system data. The installed version
        /// is compared only after all of these pass.
        /// </summary>
        private void CheckIfAgentNeedsProViewerUpdate(AgentPoco agent, string agentIdentifier, bool helloTime, string version, int tries, bool embedded = true)
        {
            //agent comptability check
            if (!agent.IsWindows)
            {
                throw ExitQueueProcess(agentIdentifier, "the agent is not a windows agent", "agentIsNotWindows");
            }

            Version agentVersion;
            if (!Version.TryParse(agent.DeviceAgentVersion, out agentVersion))
            {
                throw ExitQueueProcess(agentIdentifier, "the agent has no valid version", "noValidVersion", agent.DeviceAgentVersion);
            }
            if (agentVersion < AgentVersionMinimumNumber)
            {
                throw ExitQueueProcess(agentIdentifier, "the agent version is too old", "agentVersionToOld", agent.DeviceAgentVersion);
            }

            // The attempt limit is skipped when helloTime is true. For example, with TryInstallMax
            // 3 and tries 3, the agent is refused unless helloTime is set.
            if (tries >= Settings.TryInstallMax && !helloTime)
            {
                throw ExitQueueProcess(agentIdentifier, "the agent has reached the maximum try number for this installation", "TryInstallMaxReached", true.ToString());
            }

            //inventory
            if (agent.Inventory?.OperatingSystem == null)
            {
                throw ExitQueueProcess(agentIdentifier, "the agent has no inventory or no operating system information", "agentHasNoInventory");
            }

            // The engine version comes from the static version for the agent's architecture. If
            // that string is empty or does not parse, engineVersion stays null and the checks
            // continue with only a warning.
            var is64Bit = agent.Inventory.OperatingSystem.Architecture == OsArchitecture.x64;
            Version engineVersion = null;

            // Check if OS architecture is supported
            if (is64Bit && Version.TryParse(VersionNumber64bit, out var agent64BitVersion))
            {
                engineVersion = agent64BitVersion;
            }
            else if (!is64Bit && Version.TryParse(VersionNumber32bit, out var agent32BitVersion))
            {
                engineVersion = agent32BitVersion;
            }
            else
            {
                 // No suitable version found, either engine doesn't have proviewer for this OS architecture, or version parsing failed
                LogWarn(agentIdentifier, "No suitable engine version found for the agent's OS architecture");
            }

            // No embedded service, or an installed version that is blank or does not parse, counts
            // as not installed, so the install proceeds.
            if (!embedded || string.IsNullOrWhiteSpace(version) || !Version.TryParse(version, out var deviceVersion))
            {
                LogInfo(agentIdentifier, "proViewer seems not installed on the device", version);
                return;
            }

            // if the installed version is not null and is older than the engine version, we can update
            if (engineVersion != null && engineVersion.CompareTo(deviceVersion) > 0)
            {
                LogInfo(agentIdentifier, "Installed version for proViewer is lower than engine version", $"proViewer version {version} < engine version {engineVersion}");
                return; // continue with the installation/update
            }

            if (engineVersion != null && engineVersion.CompareTo(deviceVersion) == 0)
            {
                throw ExitQueueProcess(agentIdentifier, "proViewer is up to date", "VncUpToDate");
            }

            LogInfo(agentIdentifier, "Installed proViewer version", version);
        }

        /// <summary>
        /// Timer callback run under the base class's lockInstance. It iterates a snapshot from
        /// ToArray because TerminateProcess removes elements from Queue during the loop. Example:
        /// an entry queued at 10:00 with a 30-minute validity time is terminated on the first run
        /// after 10:30.
        /// </summary>
        protected override void CleanQueue(object source, ElapsedEventArgs e)
        {
            lock (lockInstance)
            {
                try
                {
                    using (var context = DaoContext.Create(false))
                    {
                        foreach (var element in Queue.ToArray())
                        {
                            var id = element.Id.ToString();
                            LogInfo("CleanQueue", "check for cleaning", id);
                            if (element.QueueTime.AddMinutes(Settings.QueueItemValidityTime) < DateTime.Now)
                            {
                                LogInfo("CleanQueue", "item needs to be clean", id);
                                TerminateProcess(context, element.Identifier);
                                LogInfo("CleanQueue", "clean successful", id);
                            }
                        }
                    }
                }
                catch (ExitCustomTaskEngineException exit)
                {
                    LogDebug("CleanQueue", exit.Message);
                }
                catch (Exception ex)
                {
                    LogError("An error occurred while cleaning the queue of the VncDownloaderQueue", ex);
                }
            }
        }

        /// <summary>
        /// Removes the element, ends its linked FileDownloadEngine entry and returns whether Remove
        /// succeeded. Whenever the queue ends up empty, new devices are pulled in, even if no
        /// element was found for this identifier.
        /// </summary>
        public override bool TerminateProcess(IDaoContext context, Guid identifier)
        {
            var ret = false;
            try
            {
                LogDebug(identifier.ToString(), "VncDownloaderQueue FinalizeProcess");
                var vncAgentElement = Get(identifier) as VncDownloaderElement;
                if (vncAgentElement != null)
                {
                    ret = Remove(vncAgentElement);
                    FileDownloadEngine.Instance.TerminateProcess(context, vncAgentElement.FileIdentifier);
                    LogInfo(identifier.ToString(), "element is removed from the queue, queueSize", Count().ToString());
                }
                else
                {
                    LogInfo(identifier.ToString(), "element has not been removed from the queue, queueSize", Count().ToString());
                }
                if (Empty())
                {
                    LogDebug(identifier.ToString(), "queue is empty, start searching for new devices to update");
                    ProceedDevicesWithMqttWithoutProViewer(context);
                }
            }
            catch (ExitCustomTaskEngineException exit)
            {
                LogDebug("TerminateProcess", exit.Message);
            }
            catch (Exception ex)
            {
                LogError("An error occurred while TerminateProcess of the VncDownloaderQueue", ex);
            }
            return ret;
        }

        /// <summary>
        /// Builds a queue element stamped with the current time, which CleanQueue uses for expiry.
        /// When Inventory is null the comparison yields false and the element is treated as 32-bit.
        /// AgentVersion is left unset when the version string does not parse.
        /// </summary>
        private ICustomTaskEngineElement CreateElementFromAgent(AgentPoco agent)
        {
            var is64Bit = agent.Inventory?.OperatingSystem.Architecture == OsArchitecture.x64;

            var vncAgentElement = new VncDownloaderElement
            {
                Id = agent.Id,
                Is64bit = is64Bit,
                QueueTime = DateTime.Now,
                Identifier = agent.AgentIdentifier
            };

            Version agentVersion;
            if (Version.TryParse(agent.DeviceAgentVersion, out agentVersion))
            {
                vncAgentElement.AgentVersion = agentVersion;
            }
            return vncAgentElement;
        }

        /// <summary>
        /// Handles one command reply. It returns false when the element or GUID is unknown or when
        /// handling fails. The finally block always removes the GUID and terminates the element
        /// once its dictionary is empty. Example: after the deploy and sleep replies one key is
        /// left, and the refresh reply empties the dictionary, which ends the process.
        /// </summary>
        public bool ProcessResponse(IDaoContext context, Guid identifier, CommandResponse commandResponse)
        {
            var ret = true;
            var webGuid = commandResponse.WebGuid;
            VncDownloaderElement vncAgentElement = null;

            try
            {
                vncAgentElement = Get(identifier) as VncDownloaderElement;
                if (vncAgentElement == null)
                {
                    throw ExitQueueProcess(identifier.ToString(), "ProcessResponse element was not found", "ProcessResponseELementNotFound", webGuid.ToString());
                }

                lock (lockAckDictionary)
                {
                    if (!vncAgentElement.WebGuidsAck.ContainsKey(webGuid))
                    {
                        throw ExitQueueProcess(identifier.ToString(), "ProcessResponse element webGuid was not found", "ProcessResponseELementNotFound", webGuid.ToString());
                    }
                }

                // The agent is loaded through the DAO so ProcessFoundCommandResponse can update it
                // within this context's transaction.
                var agent = context.Create<DaoAgent>().Get(identifier);
                LogInfo(agent.Id.ToString(), "ProcessResponse for webGuid", webGuid.ToString());

                ProcessFoundCommandResponse(commandResponse.ResponseValue, agent, context);
            }
            catch (ExitCustomTaskEngineException exit)
            {
                ret = false;
                LogDebug("ProcessResponse", exit.Message);
            }
            catch (Exception e)
            {
                ret = false;
                LogError("An error occurred while ProcessResponse of the VncDownloaderQueue", e);
            }
            finally
            {
                lock (lockAckDictionary)
                {
                    if (vncAgentElement != null && vncAgentElement.WebGuidsAck.ContainsKey(webGuid))
                    {
                        vncAgentElement.WebGuidsAck.Remove(webGuid);
                    }
                }
                if (vncAgentElement != null && !vncAgentElement.WebGuidsAck.Any())
                {
                    TerminateProcess(context, identifier);
                }
                var isMiletiaCommand = webGuid == DeployCommandEngineGuid || webGuid == DeployCommandEngineGuid;
                // This override applies only when no element was found. Every other failure keeps
                // ret false.
                if (vncAgentElement == null && isMiletiaCommand)
                {
                    LogWarn(identifier.ToString(), "The command was found, but were no element matching in the queue");
                    ret = true;// la commande nous appartient, on veut redemarer la procédure d'install
                }
            }

            return ret;
        }

        /// <summary>
        /// Throws an exit exception when the refreshed agent shows neither an available ProViewer
        /// nor a VNC entry. ProcessResponse then returns false, and its finally block still clears
        /// the GUID.
        /// </summary>
        private void ProcessSucceededRemoteServicesCommandUpdate(AgentPoco agent)
        {
            // verifier proviewer en premier. s'il y a une version de proviewer, c'est ok
            if (agent.RemoteServices.FirstOrDefault(x => x is ProViewerPoco) is ProViewerPoco proViewer && proViewer.FeatureAvailable)
            {
                LogInfo(agent.Id.ToString(), "ProcessResponse was successful, proViewer is installed on the agent", proViewer.Version);
            }
            else
            {
                // sinon verifier ultra. s'il ya une version d'ultra, c'est ok (la maj de vnc n'a pas aboutie du coup)
                if (agent.RemoteServices.FirstOrDefault(x => x is VncPoco) is VncPoco vnc)
                {
                    LogInfo(agent.Id.ToString(), "ProcessResponse was successful, UltraVNC is installed on the agent", vnc.ServiceEmbedded.ToString());
                }
                else
                {
                    // sinon c'est une erreur
                    throw ExitQueueProcess(agent.Id.ToString(), "The vnc value of the agent was not updated", "RemoteServicesUpdateError", true.ToString());
                }
            }
        }

        /// <summary>
        /// Dispatches on the reply type. A remote-services reply updates the agent and is verified.
        /// A deploy reply logs any script phase errors. A generic error model is logged. Replies of
        /// any other type are ignored.
        /// </summary>
        private void ProcessFoundCommandResponse(IModel responseValue, AgentPoco agent, IDaoContext context)
        {
            if (responseValue is RemoteServicesModel remoteServicesModel)
            {
                var isUpdated = adapterFactory.GetManagerAdapter(agent, context.Transaction).Parser.UpdateAgentFromModel(agent, remoteServicesModel);

                if (isUpdated)
                {
                    // If verification throws, the commit hook below is never registered, so no
                    // auto-update settings refresh is scheduled.
                    ProcessSucceededRemoteServicesCommandUpdate(agent); // gestion des updates et retour, les manager commands pour vnc peuvent donc etre utilisées
                
                    // The refresh is attached to TransactionCommitted so it runs only after the
                    // commit event fires, and it then sees the updated agent data.
                    context.Transaction.TransactionCommitted += () => AsyncRequestEngine.Instance.RefreshAutoUpdateSettings(AutomaticUpdateType.VncDownloadSetVNC); // Refresh configuration setting from where vncAutoUpdateMode is published to MQTT
                }
            }
            else if (responseValue is PackageDeployModel deployment)
            {
                LogDebug(agent.Id.ToString(), "the package was deployed");
                if (deployment.PreInstallScriptResult is LaunchCmdModelError preInstallResult)
                {
                    var person = preInstallResult.GetResult() as ShellCommandResponse;
                    LogWarn(agent.Id.ToString(), "proviewer pre-install script had errors : " + person.GetModelMessage(Environment.NewLine));
                }
                if (deployment.MainScriptResult is LaunchCmdModelError mainScriptRes)
                {
                    var person = mainScriptRes.GetResult() as ShellCommandResponse;
                    LogWarn(agent.Id.ToString(), "proviewer main script had errors : " + person.GetModelMessage(Environment.NewLine));
                }
                if (deployment.PostInstallScriptResult is LaunchCmdModelError postInstallResult)
                {
                    var person = postInstallResult.GetResult() as ShellCommandResponse;
                    LogWarn(agent.Id.ToString(), "proviewer post-install script had errors : " + person.GetModelMessage(Environment.NewLine));
                }
            }
            else if (responseValue is IModelError modelMessageError)
            {
                LogWarn(agent.Id.ToString(), "ProcessResponse has failed on the agent side");
                LogWarn(agent.Id.ToString(), modelMessageError.Message);
            }
        }

        /// <summary>
        /// Ensures the package folder exists under the root directory, then records the newest
        /// installer for the one architecture it is given and sets that architecture's static
        /// version. Other architectures keep their current values. Any exception, including a
        /// locked file, is logged and rolled back, and the version property is left unchanged. The
        /// session is closed in every case.
        /// </summary>
        public void InitFileUpdaters(DaoFactory daoFactory, DirectoryInfo rootDirectory, OsArchitecture osArchitecture)
        {
            // make sure VNC directory exists
            var directoryPath = Path.Combine(rootDirectory.FullName, FolderName);
            var vncUpdateDirectory = new DirectoryInfo(directoryPath);

            if (!vncUpdateDirectory.Exists)
            {
                _logger.Info("VNC update directory does not exist, create it");
                vncUpdateDirectory.Create();
            }

            var daoTransaction = daoFactory.CreateDaoTransaction();
            daoTransaction.Begin(false);
            try
            {
                var daoFileEngine = daoFactory.CreateDaoFileEngine(daoTransaction);

                if (osArchitecture == OsArchitecture.x64)
                {
                    // x64-specific logic
                    var pattern64 = VNCFileName64b + "*" + WindowsExtension;
                    VersionNumber64bit = AddEngineVncFileManager(daoFileEngine, vncUpdateDirectory, pattern64, VNCFileName64b);
                }
                else if (osArchitecture == OsArchitecture.x32)
                {
                    // x32-specific logic
                    var pattern32 = VNCFileName32b + "*" + WindowsExtension;
                    VersionNumber32bit = AddEngineVncFileManager(daoFileEngine, vncUpdateDirectory, pattern32, VNCFileName32b);
                }

                daoTransaction.Commit();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                daoTransaction.Rollback();
            }
            finally
            {
                daoTransaction.CloseSession();
            }
        }

        /// <summary>
        /// Picks the highest parsable version among matching files, and the latest write time among
        /// files with that version. Example: A 1.2 (Mon), B 1.3 (Tue), C 1.3 (Wed) and D 1.2 (Thu)
        /// select C, because D has a lower version. It returns an empty string when nothing
        /// qualifies. Otherwise it inserts or updates the record under uniqueName and returns the
        /// chosen version.
        /// </summary>
        private string AddEngineVncFileManager(DaoFileEngine daoFileEngine, DirectoryInfo vncUpdateDirectory, string pattern, string uniqueName)
        {
            // Get all files matching the pattern and sort by last write time ascending (oldest first)
            var files = vncUpdateDirectory.GetFiles(pattern).OrderBy(x => x.LastWriteTime).ToArray();

            if (files.Length == 0)
            {
                _logger.Warn("No VNC update files found for pattern: " + pattern);
                return string.Empty;
            }

            FileInfo fileInfo = null;
            Version engineVersion = null;
            foreach (var file in files)
            {
                var fileVersion = Utils.ExtractVersionNumber(file, true);
                // Files whose names yield no version are ignored.
                if (fileVersion == null)
                    continue;

                if (engineVersion != null && fileVersion < engineVersion)
                    continue;

                // Same version - prefer newest modified time         
                if (engineVersion != null && fileVersion == engineVersion && fileInfo != null && file.LastWriteTime < fileInfo.LastWriteTime)
                    continue;

                engineVersion = fileVersion;
                fileInfo = file;
            }

            if (fileInfo == null)
            {
                _logger.Warn("No valid VNC update files found for pattern: " + pattern);
                return string.Empty;
            }
            // A locked file aborts the update with a localized error, which InitFileUpdaters
            // catches before rolling back.
            if (Utils.IsFileLocked(fileInfo.FullName))
            {
                throw new LocalizedException("Options_AutomaticUpdates_File_Locked");
            }

            var fileEnginePoco = daoFileEngine.GetFromUniqueName(uniqueName);

            // A new record gets a fresh file GUID and is marked available. An existing record
            // keeps its GUID and unique name, and only its file details, version and date are
            // refreshed.
            if (fileEnginePoco == null)
            {
                _logger.Info("Latest VNC update file found for pattern: " + pattern + ": " + fileInfo.Name);
                var fileGuid = DaoFileBase<FileBasePoco, int>.GetNewGuidForFile();

                fileEnginePoco = new FileEnginePoco
                {
                    Guid = fileGuid,
                    Filename = fileInfo.Name,
                    DateCreated = DateTime.UtcNow,
                    Description = null,
                    TotalSize = fileInfo.Length,
                    Type = fileInfo.Extension,
                    UniqueFileName = uniqueName,
                    Available = true,
                    FolderName = vncUpdateDirectory.Name,
                    FileVersion = engineVersion.ToString(),
                    Enabled = true,
                };

                daoFileEngine.Save(fileEnginePoco);
            }
            else
            {
                fileEnginePoco.DateCreated = DateTime.UtcNow;
                fileEnginePoco.FileVersion = engineVersion.ToString();
                fileEnginePoco.Filename = fileInfo.Name;
                fileEnginePoco.TotalSize = fileInfo.Length;
                fileEnginePoco.Type = fileInfo.Extension;
                fileEnginePoco.FolderName = vncUpdateDirectory.Name;
                fileEnginePoco.Enabled = true;

                daoFileEngine.Update(fileEnginePoco);
            }

            return engineVersion.ToString();
        }

        /// <summary>
        /// Only the Windows family persists the setting and changes Enabled. Calls for other
        /// families have no effect.
        /// </summary>
        public override void SwitchEnabledState(bool enabled, OSFamily osFamily)
        {
            if (osFamily == OSFamily.Windows)
            {
                DaoManagerConfiguration.SaveConfig("AUTOMATIC_UPDATE_VNC", enabled);
                Enabled = enabled;
            }
        }

        /// <summary>
        /// Reading Instance creates the singleton on first use, which reads the configuration. Any
        /// failure is logged and not rethrown, so the report is only partly filled.
        /// </summary>
        public static void PopulateMetricsReport(MetricsReport report, ILogger logger)
        {
            try
            {
                report.VncAutoUpdateEnabled = Instance.Enabled;
            }
            catch (Exception e)
            {
                logger.Error("Error populating metrics report with proViewer information", e);
            }
        }
    }
}
