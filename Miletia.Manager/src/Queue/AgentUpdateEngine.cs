using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Timers;
using Miletia.Common.Command;
using Miletia.Common.Commands.GeneralConfiguration;
using Miletia.Common.Manager.CustomTaskEngine;
using Miletia.Common.Models;
using Miletia.Common.Models.GeneralConfiguration;
using Miletia.Common.Utils;
using Miletia.Dao;
using Miletia.Dao.Repository.File;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.File;
using Miletia.Manager.Engine;
using Miletia.Manager.Engine.AgentAutomaticUpdate;
using Miletia.ManagerMqtt;
using Miletia.FileTransfer.Queue;
using Miletia.FileTransfer.Utils;
using Task = Miletia.Common.Command.Task;

namespace Miletia.Manager.Queue
{
    /// <summary>
    /// Queue of the automatic agent updates: an agent older than the selected updater of its OS
    /// family gets a package deploy of the updater; the update is successful when the agent comes
    /// back with the expected version at a hello.
    /// </summary>
    public class AgentUpdateEngine : BaseCustomTaskEngine<AgentUpdateEngine, AgentUpdateEngineSettings>, ICustomTaskEnginePublisher
    {
        private static AgentUpdateEngine _agentUpdateEngineInstance;

        public static AgentUpdateEngine Instance
        {
            get
            {
                return LazyInitializer.EnsureInitialized(ref _agentUpdateEngineInstance, () => new AgentUpdateEngine());
            }
        }

        public static readonly string FolderName = "AgentUpdate";
        public static readonly string WindowsFileName = "AgentWindowsUpdater";
        public static readonly string LinuxFileName = "AgentLinuxUpdater";

        private static readonly Guid DeployCommandEngineGuid = new Guid("6f1c6d52-3f0e-4a55-9c1b-2b7f0f0c8a41");
        private static readonly object lockAckDictionary = new object();

        private readonly AgentUpdateEngineDaoManager daoManager = new AgentUpdateEngineDaoManager();
        private AgentUpdateFileInfo windowsUpdater;
        private AgentUpdateFileInfo linuxUpdater;

        public Version WindowsVersion => windowsUpdater?.AgentVersion;
        public Version LinuxVersion => linuxUpdater?.AgentVersion;
        public bool? WindowsUpdaterSelected => windowsUpdater?.Selected;
        public bool? LinuxUpdaterSelected => linuxUpdater?.Selected;

        private AgentUpdateEngine() : base(new AgentUpdateEngineSettings())
        {
        }

        private static string GetUniqueFileName(OSFamily osFamily) => osFamily == OSFamily.Windows ? WindowsFileName : LinuxFileName;

        private static string GetExtension(OSFamily osFamily) => osFamily == OSFamily.Windows ? ".exe" : ".deb";

        private AgentUpdateFileInfo GetUpdaterInfo(OSFamily osFamily) => osFamily == OSFamily.Windows ? windowsUpdater : linuxUpdater;

        private void SetUpdaterInfo(OSFamily osFamily, AgentUpdateFileInfo info)
        {
            if (osFamily == OSFamily.Windows)
            {
                windowsUpdater = info;
            }
            else if (osFamily == OSFamily.Linux)
            {
                linuxUpdater = info;
            }
        }

        /// <summary>
        /// Registers the updater of the OS family found in rootDirectory/FolderName: a versioned
        /// file dropped there (e.g. AgentWindowsUpdater_2.30.0.exe) replaces the current updater,
        /// otherwise the stored one is read.
        /// </summary>
        public void InitFileUpdaters(DaoFactory daoFactory, DirectoryInfo rootDirectory, OSFamily osFamily)
        {
            var updateDirectory = new DirectoryInfo(Path.Combine(rootDirectory.FullName, FolderName));
            if (!updateDirectory.Exists)
            {
                _logger.Info("Agent update directory does not exist, create it");
                updateDirectory.Create();
            }

            var uniqueName = GetUniqueFileName(osFamily);
            var extension = GetExtension(osFamily);
            var daoTransaction = daoFactory.CreateDaoTransaction();
            daoTransaction.Begin(false);
            try
            {
                var daoFileEngine = daoFactory.CreateDaoFileEngine(daoTransaction);
                var newFile = updateDirectory.GetFiles(uniqueName + "?*" + extension)
                    .Select(x => new { File = x, Version = x.ExtractVersionNumber(true) })
                    .Where(x => x.Version != null)
                    .OrderBy(x => x.Version).LastOrDefault();
                var info = newFile != null
                    ? daoManager.SetNewAgentUpdater(daoFileEngine, newFile.File, newFile.Version, new FileInfo(Path.Combine(updateDirectory.FullName, uniqueName + extension)))
                    : daoManager.GetUpdater(daoFileEngine, uniqueName, _logger);
                daoTransaction.Commit();
                SetUpdaterInfo(osFamily, info);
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
        /// Stores the record of an updater uploaded from the options menu; the updater is not
        /// offered to agents until its upload ends (SwitchDownloadingState(false, ...)).
        /// </summary>
        public FileEnginePoco SetNewFileFromOptionsMenu(DaoContext context, string serverPath, OSFamily osFamily, string version, long size)
        {
            var uniqueName = GetUniqueFileName(osFamily);
            Directory.CreateDirectory(Path.Combine(serverPath, FolderName));
            var existing = context.Create<DaoFileEngine>().GetFromUniqueName(uniqueName);
            var file = daoManager.SaveNewAgentUpdaterFromMenu(context, existing, uniqueName, GetExtension(osFamily), version, size, FolderName);
            SwitchDownloadingState(true, osFamily);
            return file;
        }

        /// <summary>
        /// At the end of an upload (false), the updater is read again from the database.
        /// </summary>
        public void SwitchDownloadingState(bool downloading, OSFamily osFamily)
        {
            if (!downloading)
            {
                using (var context = DaoContext.Create(true))
                {
                    SetUpdaterInfo(osFamily, daoManager.GetUpdater(context.Create<DaoFileEngine>(), GetUniqueFileName(osFamily), _logger));
                }
            }

            var info = GetUpdaterInfo(osFamily) ?? new AgentUpdateFileInfo();
            info.Downloading = downloading;
            SetUpdaterInfo(osFamily, info);
        }

        public override void SwitchEnabledState(bool enabled, OSFamily osFamily)
        {
            var info = GetUpdaterInfo(osFamily);
            if (info != null)
            {
                info.Selected = enabled;
            }
        }

        /// <summary>
        /// True when so many agents failed their update that the queue takes no new agent.
        /// </summary>
        public bool CheckIfTooManyUpdateFailed(IDaoContext context)
        {
            return daoManager.GetUpdateFailedNb(context) >= Settings.NbFailureAllowedBeforeBlockingQueue;
        }

        /// <summary>
        /// At a hello, isPending tells that the agent came back with the version its update
        /// expected (the pending update is done).
        /// </summary>
        public ICustomTaskEngineElement CheckEntry(IDaoContext context, CustomTaskEngineIdentifier queueIdentifier, bool allowCreation, out bool isPending)
        {
            isPending = false;
            try
            {
                if (queueIdentifier.HelloTime && daoManager.CheckIsUpdateIsSuccessful(context, queueIdentifier.Id, queueIdentifier.DeviceAgentVersion))
                {
                    isPending = true;
                    LogInfo(queueIdentifier.Id.ToString(), "agent update is successful", queueIdentifier.DeviceAgentVersion);
                    var element = Get(queueIdentifier.Id);
                    if (element != null)
                    {
                        Remove(element);
                    }
                }
            }
            catch (Exception e)
            {
                LogError("An error occurred while checking the update of the agent", e);
            }
            return CheckEntry(context, queueIdentifier, allowCreation);
        }

        public override ICustomTaskEngineElement CheckEntry(IDaoContext context, CustomTaskEngineIdentifier queueIdentifier, bool allowCreation = false)
        {
            ICustomTaskEngineElement ret = null;
            try
            {
                var agentIdentifier = queueIdentifier.Id.ToString();
                ret = Get(queueIdentifier.Id);
                if (ret != null)
                {
                    return ret;
                }
                if (!allowCreation)
                {
                    throw ExitQueueProcess(agentIdentifier, "the entry doesn't exist and creation is not allowed", "creationNotAllowed");
                }
                if (Settings.QueueSize <= Count())
                {
                    throw ExitQueueProcess(agentIdentifier, "the queue is full", "QueueFull");
                }

                var updater = GetUpdaterInfo(queueIdentifier.OSFamily);
                if (updater?.AgentVersion == null || !updater.Selected || updater.Downloading)
                {
                    throw ExitQueueProcess(agentIdentifier, "no updater is selected for the OS family", "NoUpdater", queueIdentifier.OSFamily.StoredName());
                }
                if (!Version.TryParse(queueIdentifier.DeviceAgentVersion, out var agentVersion) || agentVersion >= updater.AgentVersion)
                {
                    throw ExitQueueProcess(agentIdentifier, "the agent needs no update", "AgentUpToDate", queueIdentifier.DeviceAgentVersion);
                }
                // The updater is downloaded from the external address of the server.
                if (!daoManager.CheckIfExternalAddressSet())
                {
                    throw ExitQueueProcess(agentIdentifier, "The external address in the server settings is not valid", "external_address");
                }
                var status = daoManager.GetAgentUpdateStatus(context, queueIdentifier.Id);
                if (status != null && (status.FailureBlock || status.FailureCount >= Settings.TryInstallMax))
                {
                    throw ExitQueueProcess(agentIdentifier, "the agent has reached the maximum try number", "TryInstallMaxReached");
                }
                if (!daoManager.CheckIsTimingIsOkAfterErrorOnUpdate(context, queueIdentifier.Id, Settings.BlockingTimeAfterDeviceFailure))
                {
                    throw ExitQueueProcess(agentIdentifier, "the agent failed its last update too recently", "BlockingTime");
                }
                if (CheckIfTooManyUpdateFailed(context))
                {
                    throw ExitQueueProcess(agentIdentifier, "too many agents failed their update", "TooManyFailures");
                }

                var agent = daoManager.GetAgent(context, queueIdentifier.Id);
                var element = new AgentUpdateElement
                {
                    Id = agent.Id,
                    Identifier = agent.AgentIdentifier,
                    QueueTime = DateTime.Now,
                    AgentVersion = agentVersion,
                    OSFamily = queueIdentifier.OSFamily,
                    Is64bit = agent.Inventory?.OperatingSystem?.Architecture == Miletia.Manager.Common.Domain.Inventory.System.OsArchitecture.x64
                };
                Add(element);
                LogInfo(agentIdentifier, "element is added to the queue at queue position", Count().ToString());
                ret = element;
            }
            catch (ExitCustomTaskEngineException exit)
            {
                LogDebug("CheckEntry", exit.Message);
            }
            catch (Exception e)
            {
                LogError("An error occurred while checking the queue of the AgentUpdateEngine", e);
            }
            return ret;
        }

        /// <summary>
        /// Adds the update to the task of the agent when it needs one; true also while its update
        /// is running (the automatic inventory then waits for the new version).
        /// </summary>
        public bool PublishOrWaitForAgentUpdate(IDaoContext context, CustomTaskEngineIdentifier queueIdentifier, Task task)
        {
            var element = CheckEntry(context, queueIdentifier, true) as AgentUpdateElement;
            if (element == null)
            {
                return false;
            }
            lock (lockAckDictionary)
            {
                if (element.WebGuidsAck.Any())
                {
                    return true;
                }
            }
            return Publish(context, element.Identifier, task);
        }

        public bool Publish(IDaoContext context, Guid id, Task task)
        {
            try
            {
                var element = Get(id) as AgentUpdateElement;
                if (task == null || element == null)
                {
                    throw ExitQueueProcess(id.ToString(), "task or element is missing", "PublishElementNotFound");
                }
                lock (lockAckDictionary)
                {
                    if (element.WebGuidsAck.Any())
                    {
                        throw ExitQueueProcess(id.ToString(), "commands were already published to the device", "PublishCommandAlreadyPublished");
                    }
                    element.WebGuidsAck.Add(DeployCommandEngineGuid, false);
                }

                var updater = GetUpdaterInfo(element.OSFamily);
                var filePoco = context.Create<DaoFileEngine>().GetFromUniqueName(GetUniqueFileName(element.OSFamily));
                var model = new PackageDeployModel
                {
                    RessourceId = filePoco.Id,
                    Size = filePoco.Size,
                    DontUpdateDataBase = true,
                    Hash = filePoco.Checksum,
                    UseP2P = false
                };
                var identifier = new CustomTaskEngineIdentifier
                {
                    Id = element.Id,
                    FileIdentifier = filePoco.Id,
                    Identifier = element.FileIdentifier,
                };
                if (FileDownloadEngine.Instance.CheckEntry(context, identifier, true) is FileDownloadElement fileDownloadElement)
                {
                    FileTransferUtils.CheckModelDownload(model, element.Id, fileDownloadElement.Id);
                }
                task.Commands.Add(new PackageDeployCommand
                {
                    WebGuid = DeployCommandEngineGuid,
                    IsEditable = false,
                    Model = model
                });

                daoManager.SetAgentUpdateStatusAsProcessing(context, element.Id, element.AgentVersion.ToString());
                daoManager.SetExpectedVersionAtHello(context, element.Id, updater.AgentVersion);
                LogInfo(id.ToString(), "agent update is published", updater.AgentVersion.ToString());
                return true;
            }
            catch (ExitCustomTaskEngineException exit)
            {
                LogDebug("Publish", exit.Message);
            }
            catch (Exception e)
            {
                LogError("An error occurred while publish of the AgentUpdateEngine", e);
            }
            return false;
        }

        public bool Ack(Guid id, IList<Guid> webGuids)
        {
            var ret = true;
            var element = Get(id) as AgentUpdateElement;
            if (element == null || webGuids == null)
            {
                return ret;
            }
            lock (lockAckDictionary)
            {
                foreach (var webGuid in webGuids.Where(x => element.WebGuidsAck.ContainsKey(x)).ToList())
                {
                    element.WebGuidsAck[webGuid] = true;
                    ret &= webGuids.Remove(webGuid);
                    LogInfo(id.ToString(), "Ack of a webGuid Successful", webGuid.ToString());
                }
            }
            return ret;
        }

        /// <summary>
        /// An error reply of the deploy counts as a failed update of the agent; a success waits
        /// for the hello with the new version.
        /// </summary>
        public bool ProcessResponse(IDaoContext context, Guid identifier, CommandResponse commandResponse)
        {
            var element = Get(identifier) as AgentUpdateElement;
            lock (lockAckDictionary)
            {
                if (element == null || !element.WebGuidsAck.ContainsKey(commandResponse.WebGuid))
                {
                    return false;
                }
            }
            try
            {
                if (commandResponse.ResponseValue is IModelError error)
                {
                    LogWarn(identifier.ToString(), "agent update failed on the agent side: " + error.Message);
                    daoManager.SetProcessingAgentUpdateStatusAsFailed(context, element.Id);
                }
            }
            catch (Exception e)
            {
                LogError("An error occurred while ProcessResponse of the AgentUpdateEngine", e);
            }
            TerminateProcess(context, identifier);
            return true;
        }

        public override bool TerminateProcess(IDaoContext context, Guid identifier)
        {
            var ret = false;
            try
            {
                if (Get(identifier) is AgentUpdateElement element)
                {
                    ret = Remove(element);
                    FileDownloadEngine.Instance.TerminateProcess(context, element.FileIdentifier);
                }
                if (Empty())
                {
                    ProceedConnectedOutdatedAgents(context);
                }
            }
            catch (Exception ex)
            {
                LogError("An error occurred while TerminateProcess of the AgentUpdateEngine", ex);
            }
            return ret;
        }

        /// <summary>
        /// Refills the empty queue with outdated agents connected over MQTT and asks them to sync.
        /// </summary>
        private void ProceedConnectedOutdatedAgents(IDaoContext context)
        {
            foreach (var osFamily in new[] { OSFamily.Windows, OSFamily.Linux })
            {
                var updater = GetUpdaterInfo(osFamily);
                if (updater?.AgentVersion == null || !updater.Selected)
                {
                    continue;
                }
                foreach (var agentId in daoManager.GetAllConnectedAndOutdated(context, updater.AgentVersion.ToString(), Settings.MqttLoad, osFamily))
                {
                    var queueIdentifier = daoManager.GetCustomTaskEngineIdentifierFromAgentId(context, agentId);
                    if (queueIdentifier != null && CheckEntry(context, queueIdentifier, true) is AgentUpdateElement element)
                    {
                        try
                        {
                            MqttEngine.GetInstance().PublishAgentSync(element.AgentVersion, element.Identifier, null);
                        }
                        catch (MqttNotAvailableException) { }
                    }
                }
            }
        }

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
                            if (element.QueueTime.AddMinutes(Settings.QueueItemValidityTime) < DateTime.Now)
                            {
                                LogInfo("CleanQueue", "item needs to be clean", element.Id.ToString());
                                TerminateProcess(context, element.Identifier);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogError("An error occurred while cleaning the queue of the AgentUpdateEngine", ex);
                }
            }
        }
    }
}
