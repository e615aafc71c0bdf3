/*
 * Fans agent events out to three singleton engines: VNC downloader, agent update and
 * auto-inventory. On hello or a forced check, it asks each engine whether it has work for the
 * agent and, if any does, sends that agent a sync request over MQTT. When a task is being
 * published, it attaches whatever VNC download, agent update or inventory work is pending, with an
 * agent update taking precedence over inventory. Acks and command responses are delegated to the
 * engines. DeleteFilesMissing removes file-engine records whose files are no longer on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Miletia.Common.Command;
using Miletia.Common.Manager.CustomTaskEngine;
using Miletia.Dao;
using Miletia.Dao.Repository.File;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Models;
using Miletia.Manager.Common.Utils;
using Miletia.ManagerMqtt;
using Miletia.VncSecureEngine;
using Miletia.Manager.Engine.AutoInventoryEngine;
using Task = Miletia.Common.Command.Task;

namespace Miletia.Manager.Queue
{
    public static class UpdateEngineManager
    {
        public const string WindowsUpdateIdentifier = "windowsUpdateIdentifier";
        public const string LinuxUpdateIdentifier = "linuxUpdateIdentifier";
        public const string VncWindowsUpdateIdentifier = "VncwindowsUpdateIdentifier";


        private static readonly Miletia.Common.Logging.ILogger _logger = Miletia.Common.Logging.Logger.GetLogger(typeof(UpdateEngineManager), "UpdateEngine");

        public static void DeleteFilesMissing(DaoFactory daoFactory, DirectoryInfo rootDirectory)
        {
            if (daoFactory == null)
            {
                throw new ArgumentNullException(nameof(daoFactory));
            }

            if (rootDirectory == null)
            {
                throw new ArgumentNullException(nameof(rootDirectory));
            }

            // All deletions share one transaction: any exception is logged, not rethrown, and
            // rolls back every deletion in this pass. The session is closed in either case.
            var transaction = daoFactory.CreateDaoTransaction();
            transaction.Begin(false);
            try
            {
                var daoFileEngine = daoFactory.CreateDaoFileEngine(transaction);
                var fileEnginePocos = daoFileEngine.GetAll();
                foreach (var fileEnginePoco in fileEnginePocos)
                {
                    // Such records cannot form a path, since Path.Combine throws on a null
                    // argument. FolderName is only null-checked, so an empty folder name resolves
                    // to the root directory.
                    if (fileEnginePoco.FolderName == null || string.IsNullOrWhiteSpace(fileEnginePoco.Filename))
                    {
                        _logger.Warn($@"File with ID {fileEnginePoco.Id} has invalid path information. Deleting...");
                        daoFileEngine.Delete(fileEnginePoco);
                        continue;
                    }

                    // Example: root C:\files, folder agent and file setup.msi give
                    // C:\files\agent\setup.msi. A rooted FolderName makes Path.Combine discard the
                    // root.
                    var path = Path.Combine(rootDirectory.FullName, fileEnginePoco.FolderName, fileEnginePoco.Filename);
                    // File.Exists also returns false when the path cannot be accessed, so such
                    // records are deleted too.
                    if (System.IO.File.Exists(path))
                    {
                        continue;
                    }

                    _logger.Warn($@"File with ID {fileEnginePoco.Id} does not exist at path {path}. Deleting...");
                    daoFileEngine.Delete(fileEnginePoco);
                }

                transaction.Commit();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                transaction.Rollback();
            }
            finally
            {
                transaction.CloseSession();
            }
        }

        public static bool AckEngine(Guid identifier, IList<Guid> commandGuid)
        {
            // The non-short-circuit & runs Ack on all three engines even after one returns false.
            // The result is true only if every engine returns true.
            return VncDownloaderEngine.Instance.Ack(identifier, commandGuid) & AgentUpdateEngine.Instance.Ack(identifier, commandGuid) & AutoInventoryEngine.Instance.Ack(identifier, commandGuid);
        }

        public static bool ProcessResponse(DaoContext daoContext, Guid agentIdentifier, CommandResponse commandResponse)
        {
            // || stops at the first engine that returns true, so that engine claims the response
            // and the later ones never see it. VNC is asked first, then agent update, then
            // inventory.
            return VncDownloaderEngine.Instance.ProcessResponse(daoContext, agentIdentifier, commandResponse) || AgentUpdateEngine.Instance.ProcessResponse(daoContext, agentIdentifier, commandResponse) || AutoInventoryEngine.Instance.ProcessResponse(daoContext, agentIdentifier, commandResponse);
        }

        internal static void HelloOk(AgentPoco agent, IDaoContext daoContext)
        {
            var data = new CustomTaskEngineIdentifier(agent.Id)
            {
                DeviceAgentVersion = agent.DeviceAgentVersion,
                HelloTime = true,
                OSFamily = agent.OSFamily,
                DotNetVersion = agent.DotNetFrameworkVersion
            };

            // A non-null CheckEntry result means the engine has work for this agent.
            var needVncDownload = VncDownloaderEngine.Instance.CheckEntry(daoContext, data, true) != null;
            var needAgentUpdate = AgentUpdateEngine.Instance.CheckEntry(daoContext, data, true, out var isPending) != null;
            // The retry runs before the inventory CheckEntry call below, so that check comes after
            // any state the retry changes.
            if (isPending)
            {
                AutoInventoryEngine.Instance.RetryPendingInventoryAfterAgentUpdate(agent);
            }
            var needInventory = AutoInventoryEngine.Instance.CheckEntry(daoContext, data, true) != null;

            _logger.Info(
                $@"Agent {agent.AgentIdentifier} hello OK, need updates: VNC:{(needVncDownload ? "yes" : "no")}, Agent:{(needAgentUpdate ? "yes" : "no")}, Inventory:{(needInventory ? "yes" : "no")}");
            // With nothing pending, no MQTT message is sent.
            if (!needVncDownload && !needAgentUpdate && !needInventory)
            {
                return;
            }

            if (!Version.TryParse(agent.DeviceAgentVersion, out var agentVersion))
            {
                // malformed agent version
                return;
            }

            // Only MqttNotAvailableException is swallowed; any other exception from the MQTT
            // engine propagates to the caller.
            try
            {
                var mqttEngine = MqttEngine.GetInstance();
                mqttEngine.PublishAgentSync(agentVersion, agent.AgentIdentifier, agent.GeneratedHash);
            }
            catch (MqttNotAvailableException)
            {
                // we can only try
            }
        }

        /// <summary>
        /// Like HelloOk, but it only consults the VNC downloader engine, and it loads the agent by
        /// id in its own DaoContext.
        /// </summary>
        internal static void ForceSyncAgentIfVncNeeded(int agentId)
        {
            using (var daoContext = DaoContext.Create(false))
            {
                var agent = daoContext.Transaction.Session.Get<AgentPoco>(agentId);
                var data = new CustomTaskEngineIdentifier(agent.Id)
                {
                    DeviceAgentVersion = agent.DeviceAgentVersion,
                    HelloTime = true,
                    OSFamily = agent.OSFamily,
                    DotNetVersion = agent.DotNetFrameworkVersion
                };

                var needVncDownload = VncDownloaderEngine.Instance.CheckEntry(daoContext, data, true) != null;

                if (!needVncDownload)
                {
                    return;
                }

                if (!Version.TryParse(agent.DeviceAgentVersion, out var agentVersion))
                {
                    // malformed agent version
                    return;
                }

                try
                {
                    var mqttEngine = MqttEngine.GetInstance();
                    _logger.Info($@"Agent {agent.AgentIdentifier} needs VNC update");
                    mqttEngine.PublishAgentSync(agentVersion, agent.AgentIdentifier, agent.GeneratedHash);
                }
                catch (MqttNotAvailableException)
                {
                    // we can only try
                }
            }
        }

        internal static void PublishUpdateIfNeeded(AgentPoco agent, Task task)
        {
            // VNC proxy tasks never carry update work.
            if (task.Commands.Any(x => x.GetType() == typeof(Miletia.Common.Commands.GeneralConfiguration.VncProxyCommand))) return;//this is a vnc proxy task

            // An agent with an open VNC secure connection gets no update on this task, so the
            // session is not disturbed.
            if (VncSecureEngine.VncSecureEngine.Instance.GetConnections().Any(x => x.AgentId == agent.Id)) return;//there are active connections on the agent => we dont want to update it

            // Unlike HelloOk, HelloTime is not set here, so it keeps its default.
            var data = new CustomTaskEngineIdentifier
            {

                Id = agent.Id,
                DeviceAgentVersion = agent.DeviceAgentVersion,
                OSFamily = agent.OSFamily,
                DotNetVersion = agent.DotNetFrameworkVersion
            };

            using (var daoContext = DaoContext.Create(false))
            {
                // The VNC download is published independently and does not stop the agent update
                // or inventory steps that follow.
                if (VncDownloaderEngine.Instance.CheckEntry(daoContext, data, true) != null)
                {
                    VncDownloaderEngine.Instance.Publish(daoContext, agent.AgentIdentifier, task);
                }
                // A true result means the agent update engine either published an update or is
                // waiting on one, and inventory is then skipped for this task.
                if (AgentUpdateEngine.Instance.PublishOrWaitForAgentUpdate(daoContext, data, task))
                {
                    return;
                }

                // Inventory is published only when no agent update was published or awaited above.
                if (AutoInventoryEngine.Instance.CheckEntry(daoContext, data, true) != null)
                {
                    AutoInventoryEngine.Instance.Publish(daoContext, agent.AgentIdentifier, task);
                }
            }
        }
    }
}
