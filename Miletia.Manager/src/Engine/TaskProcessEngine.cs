/*
 * Runs the server side of the agent task loop. On a pulse, TaskGetQueue re-enrolls the agent,
 * records the pulse and returns its pending commands as one Task, built by TaskQueueProcess and
 * UpdateAllCommandsResponses. Agent replies are queued and dispatched on one thread per reply,
 * with at most one reply in flight per agent. TaskReceiptResponseRun routes each reply to
 * health/security, settings or command-response handling. Recorded responses then roll up into the
 * assigned task and the task itself (UpdateTaskAssigned, CheckUpdateTask, UpdateTask,
 * UpdateTaskState), which also drives triggers, mail notifications, Active Directory moves and
 * monitoring-rule bookkeeping. Most steps begin, commit and sometimes close the DaoTransaction
 * they are handed, so one call can reopen the same transaction several times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Web;
using NHibernate;
using Miletia.BaseConfiguration;
using Miletia.Common;
using Miletia.Common.AutomaticPolicies;
using Miletia.Common.Command;
using Miletia.Common.Commands;
using Miletia.Common.Commands.ApplicationConfiguration;
using Miletia.Common.Commands.Common;
using Miletia.Common.Commands.GeneralConfiguration;
using Miletia.Common.Commands.Monitoring;
using Miletia.Common.Commands.Plugin;
using Miletia.Common.Conformity;
using Miletia.Common.Logging;
using Miletia.Common.Manager;
using Miletia.Common.Models;
using Miletia.Common.Models.ApplicationConfiguration;
using Miletia.Common.Models.Common;
using Miletia.Common.Models.DeviceConfiguration;
using Miletia.Common.Models.DeviceSecurity;
using Miletia.Common.Models.GeneralConfiguration;
using Miletia.Common.Models.Inventory;
using Miletia.Common.Monitoring;
using static Miletia.Common.Serialization.Wrapper;
using Miletia.Common.ThreadUtils;
using Miletia.Common.Utils;
using Miletia.Common.Web;
using Miletia.Dao;
using Miletia.Dao.Adapter;
using Miletia.Dao.Exceptions;
using Miletia.Dao.Interceptors;
using Miletia.Dao.Repository;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Tasks;
using Miletia.Dao.Repository.WebManager;
using Miletia.Dao.Wrapper;
using Miletia.Manager.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.Action;
using Miletia.Manager.AutomaticPolicies.Tools;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.File;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Models;
using Miletia.Manager.Common.Utils;
using Miletia.Manager.Conformity;
using Miletia.Manager.Engine;
using Miletia.Manager.Engine.Interceptors;
using Miletia.Manager.Engines.PatchManagement;
using Miletia.Manager.PluginsEngine;
using Miletia.Manager.Queue;
using Miletia.ManagerMqtt;
using Miletia.SchedulingEngine;
using Miletia.Async;
using Miletia.Async.EventArgs;
using Miletia.AndroidDevicesManagement;
using Miletia.AndroidDevicesManagement.Manager.Commands;
using Miletia.AndroidDevicesManagement.Manager.Models;
using Miletia.VncSecureEngine;

namespace Miletia.Manager.Engine
{
    /// <summary>
    /// This class is the one who manage taskqueues and commandResponses
    /// </summary>
    public partial class TaskProcessEngine
    {
        #region Fields

        /// <summary>
        /// Creates the DAOs and the transactions used by most methods here; per-response and
        /// per-thread work gets its own transaction from it.
        /// </summary>
        private readonly DaoFactory daoFactory;

        /// <summary>
        /// Filters, duplicates and advances the state of queued commands while a pulse reply is
        /// built, and acknowledges commands handled on the server for Android devices.
        /// </summary>
        private readonly CommandProcessEngine commandProcessEngine;

        /// <summary>
        /// Supplies the version-specific manager adapter that loads an agent's reply into the
        /// stored command response; GetManagerAdapter chooses between it and plugin or latest
        /// adapters.
        /// </summary>
        private readonly IWrapperAdapterFactory adapterFactory;

        /// <summary>
        /// The plugin manager
        /// </summary>
        private readonly IPluginsManager _pluginsManager;

        /// <summary>
        /// Re-enrolls agents and records their last pulse; when it is null, TaskGetQueue handles
        /// the pulse like an unknown agent and only closes the session.
        /// </summary>
        private readonly AgentProcessEngine agentProcessEngine;

        /// <summary>
        /// Pushes refresh events (devices, overview, groups, tasks, commands, templates,
        /// certificates) after data changes, so most of them run only after a commit.
        /// </summary>
        private readonly AsyncRequestEngine _asyncEngine;

        /// <summary>
        /// Enables, updates or stops secure VNC connections according to VncProxyCommand replies.
        /// </summary>
        private readonly IVncSecureEngine _vncSecureEngine;

        private readonly ILogger _logger;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="TaskProcessEngine"/> class.
        /// </summary>
        public TaskProcessEngine()
            : this(TaskProcessEngineConfiguration.Default)
        {
        }

        /// <summary>
        /// TaskProcessEngine manage taskqueue and commandResponse on the server
        /// </summary>
        internal TaskProcessEngine(TaskProcessEngineConfiguration config)
        {
            // All collaborators come from the configuration object. The public parameterless
            // constructor passes TaskProcessEngineConfiguration.Default, while callers inside the
            // assembly can supply their own configuration.
            _logger = Logger.GetLogger(this);
            daoFactory = config.DaoFactory;
            adapterFactory = config.AdapterFactory;
            _pluginsManager = config.PluginManager;
            _vncSecureEngine = config.VncSecureEngine;
            _asyncEngine = config.AsyncRequestEngine;
            agentProcessEngine = config.AgentProcessEngine;
            commandProcessEngine = config.CommandProcessEngine;
        }

        #endregion

        #region Methods

        /// <summary>
        /// this function is called by a StartProcessEngine, it is merely used to fetch the agent, call TaskQueueProcess and return it.
        /// </summary>
        public virtual IList<Task> TaskGetQueue(
            DaoTransaction transaction, Guid agentIdentifier, int pulseFrequency, bool agentIsProcessingCommands, bool? isMqttConnected,
            bool isManager = false)
        {
            Logger.GetLogger(this).Debug("begin StartProcessEngineTaskGetQueue");

            // Holds at most one Task. It stays empty for an unknown agent, an agent waiting for
            // enrollment, or any state other than Enrolled or Flushed.
            IList<Task> result = new List<Task>();

            // The first unit of work covers re-enrollment and the last-pulse update. It is
            // committed before the queue is read, so those changes persist even if building the
            // queue fails afterwards.
            transaction.Begin();

            DaoAgent daoAgent = daoFactory.CreateDaoAgent(transaction);
            AgentPoco agent;
            // An empty identifier is rejected before any lookup. An unknown agent, or a missing
            // agentProcessEngine, falls to the else branch, which closes the session without
            // committing.
            if (agentIdentifier != Guid.Empty && (agent = daoAgent.Get(agentIdentifier)) != null && agentProcessEngine != null)
            {
                // Read before ReenrollAgent, which can change EnrollementState. The before/after
                // pair decides at the end whether group and device views need a refresh.
                bool wasAlreadyEnrolled = agent.EnrollementState == EnrollementState.Enrolled;

                bool isAgentUpdated = agentProcessEngine.ReenrollAgent(transaction, agent);

                if (agent.EnrollementState != EnrollementState.Waiting)
                {
                    int pulseDelay;
                    Version agentVersion;
                    // Agents not connected over MQTT (null or false) get the plain pulse
                    // frequency, and MQTT-connected ones get the MQTT variant. Both calls also
                    // output the agent version that the pulse-frequency check below compares
                    // against AgentIdentitySearchEngineBirthVersion.
                    if (isMqttConnected is null || !isMqttConnected.Value)
                    {
                        pulseDelay = ConfigurationManager.GetPulseFrequency(agent.DeviceAgentVersion, out agentVersion);
                    }
                    else
                    {
                        pulseDelay = ConfigurationManager.GetPulseFrequencyWithMqtt(agent.DeviceAgentVersion, out agentVersion);
                    }

                    // Agents whose licence is Unknown do not get their last pulse recorded,
                    // although their queue is still served.
                    if (agent.Licence != LicenseType.Unknown)
                    {
                        agentProcessEngine.UpdateLastPulse(transaction, agent, pulseDelay, isMqttConnected);
                    }
                    
                    // Commits re-enrollment and pulse data; the queue work that follows begins the
                    // same transaction object again.
                    transaction.Commit();

                    // The all-F identifier is left out of this refresh, and also out of the update
                    // and pulse-frequency handling further down.
                    if (agent.AgentIdentifier != Guid.Parse("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF"))
                    {
                        _asyncEngine.RefreshDevicesList();
                    }

                    // Flushed agents still get a queue, but TaskQueueProcess is told to return
                    // only their unenrollment commands.
                    if (agent.EnrollementState == EnrollementState.Enrolled ||
                        agent.EnrollementState == EnrollementState.Flushed)
                    {
                        transaction.Begin();

                        IList<CommandPoco> commands = TaskQueueProcess(transaction, agent, agentIsProcessingCommands, agent.EnrollementState == EnrollementState.Flushed, isManager);
                        // Collects every command for this pulse. It is added to the result even
                        // when no command came back, and it can still receive an update or a
                        // settings command below.
                        var commandsTask = new Task();

                        // The base TaskQueueProcess never returns null, so this branch also runs
                        // for an empty queue.
                        if (commands != null)
                        {
                            transaction.Commit();

                            foreach (var pulsesCommand in commands)
                            {
                                // Android commands are not sent in the pulse reply;
                                // ProcessAndroidCommand handles them instead. A null entry is only
                                // logged, and the other entries are still processed.
                                if (pulsesCommand?.BinaryCommand is IAndroidCommand<IAndroidModel> androidCommand)
                                {
                                    ProcessAndroidCommand(agent, androidCommand);
                                }
                                else if (pulsesCommand != null)
                                {
                                    // Cloned, so the command placed in the reply is a different
                                    // instance from the binary command held by the stored
                                    // CommandPoco.
                                    var command = pulsesCommand.BinaryCommand.Clone();
                                    commandsTask.Commands.Add(command);
                                }
                                else
                                {
                                    Logger.GetLogger(this).Warn($"One command from the task queue is null for this agent : {agent.Id} !!!");
                                }
                            }

                            // Refreshes run only when the queue produced at least one entry,
                            // because only then have command and task states changed.
                            if (commands.Count > 0)
                            {
                                _asyncEngine.RefreshDevicesList();
                                _asyncEngine.RefreshTasksList(TaskType.Agents);
                                _asyncEngine.RefreshCommandsList();
                            }
                        }

                        // When the reply contains an UnlistmentCommand, no agent update and no
                        // pulse-frequency settings are added to it.
                        if (!commandsTask.Commands.OfType<UnlistmentCommand>().Any() &&
                            agent.AgentIdentifier != Guid.Parse("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF"))
                        {
                            // May add an update to the same task; whether it does is decided
                            // inside UpdateEngineManager.
                            UpdateEngineManager.PublishUpdateIfNeeded(agent, commandsTask);

                            // The pulse-frequency correction applies only to agents that are not
                            // connected over MQTT.
                            if (isMqttConnected is null || !isMqttConnected.Value)
                            {
                                if (agentVersion >= GlobalManagerData.AgentIdentitySearchEngineBirthVersion)
                                {
                                    // A 10% tolerance around the frequency the agent reported.
                                    // Example: the agent reports 60, so the limits are 54 and 66.
                                    // A configured delay of 60 sends nothing, while a configured
                                    // delay of 120 falls outside and sends a SettingsCommand
                                    // carrying 120.
                                    double limitMin = pulseFrequency * 0.9;
                                    double limitMax = pulseFrequency * 1.1;

                                    if (pulseDelay > limitMax || pulseDelay < limitMin)
                                    {
                                        // Uses the all-F WebGuid, so the agent's reply is routed
                                        // by ProcessReceivedCommandResponse to
                                        // ProcessReceivedResponseModel, which stores the new delay
                                        // on the agent and on its last pulse.
                                        var pulseFrequencyCommand = new SettingsCommand
                                        {
                                            CommandName = "Update agent communication settings",
                                            WebGuid = Guid.Parse("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF"),
                                            Model = new SettingsModel { PulseFrequency = pulseDelay }
                                        };

                                        // Placed at index 0, ahead of every other command in the
                                        // task.
                                        commandsTask.Commands.Insert(0, pulseFrequencyCommand);

                                        Logger.GetLogger(this).Debug($"Send command for update pulse frequency and MQTT authority to agent : {agent.AgentIdentifier} [{agent.MachineName}@{agent.IpAddress}]");
                                    }
                                }
                            }
                        }

                        // The single Task returned to the caller, possibly with no commands.
                        result.Add(commandsTask);
                    }
                }
                else
                {
                    // An agent waiting for enrollment only gets its re-enrollment changes
                    // committed. Its pulse is not recorded and no task is returned.
                    transaction.Commit();
                }

                // Refreshes groups and device views when re-enrollment changed the agent, unless
                // it was enrolled both before and after. A newly enrolled or newly unenrolled
                // agent therefore triggers the refresh.
                if (isAgentUpdated && (!wasAlreadyEnrolled || agent.EnrollementState != EnrollementState.Enrolled))
                {
                    _asyncEngine.RefreshGroups();
                    _asyncEngine.RefreshDevicesList();
                    _asyncEngine.RefreshDevicesOverview();
                }
            }
            else { transaction.CloseSession(); }

            Logger.GetLogger(this).Debug("End StartProcessEngineTaskGetQueue");
            return result;
        }

        /// <summary>
        /// Android agents are rejected with an exception. For any other agent, the Android command
        /// is not executed; a background thread with its own transaction records an error response
        /// for the command's WebGuid through TaskReceiptResponse.
        /// </summary>
        private void ProcessAndroidCommand(
            AgentPoco agent, IAndroidCommand<IAndroidModel> androidCommand)
        {
            // Both arguments are checked on the calling thread, so a null argument fails the pulse
            // rather than the worker thread.
            if (agent == null)
            {
                throw new ArgumentNullException(nameof(agent));
            }

            if (androidCommand == null)
            {
                throw new ArgumentNullException(nameof(androidCommand));
            }

            if (agent.OSFamily == OSFamily.Android)
            {
                throw new ArgumentException("Android agent has itscan be processed");
            }

            // Only the agent identifier and the captured command reach the worker.
            // TaskReceiptResponse re-reads the agent inside the worker's own transaction.
            ThreadManager.CreateThread<Guid>(TaskProcessEngine_ProcessAndroidCommand, "TaskProcessEngine_ProcessAndroidCommand", true)
                .Start(agent.AgentIdentifier, false);

            void TaskProcessEngine_ProcessAndroidCommand(Guid agentIdentifier)
            {
                var transaction = daoFactory.CreateDaoTransaction();
                transaction.Begin();
                try
                {
                    // Dated with local time and carrying a fixed ModelError message number, so the
                    // command ends with an error result like any failed agent reply.
                    var commandResponse = new CommandResponse
                    {
                        Date = DateTime.Now,
                        WebGuid = androidCommand.WebGuid,
                        ResponseValue = new ModelError() {MessageNumber = 50331905}
                    };

                    // Goes through the same recording path as real agent replies, including
                    // compliance actions, task roll-up and web refreshes.
                    TaskReceiptResponse(
                        transaction, agentIdentifier, commandResponse);
                }
                finally
                {
                    // Commit and close also run when TaskReceiptResponse throws, for example
                    // because the agent has since been deleted.
                    transaction.Commit();
                    transaction.CloseSession();
                }
            }
        }

        /// <summary>
        /// Add RestartAgent script generation command to task
        /// </summary>
        private void AddRestartAgentLinuxCommands(
            Task task,
            int timeout)
        {
            /* Add linux launch bash command */
            var launchCmdModel = new LaunchCmdModel
            {
                Path = $"cd C: && exit 0 || service provconnect-agent restart && exit 1",
                Timeout = (int) TimeSpan.FromMinutes(timeout).TotalMilliseconds
            };
            // A single shell line serves both platforms. Where `cd C:` succeeds, the chain exits 0
            // without restarting anything; where it fails, the `||` branch restarts the agent
            // service and exits 1. The timeout is given in minutes and converted, so 5 becomes
            // 300000 ms.
            var launchCmd = new LaunchCmdCommand
            {
                Model = launchCmdModel,
                CommandName = "Execute RestartAgent script",
                WebGuid = Guid.Parse("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF")
            };

            // The Linux command goes first in the task, ahead of the Windows download and launch
            // commands.
            task.Commands.Add(launchCmd);
        }

        /// <summary>Generate time based int seed.</summary>
        /// <returns>Returns current datetime in milliseconds.</returns>
        private int Seed => (int)(DateTime.UtcNow - DateTime.Today).TotalMilliseconds;

        /// <summary>Generate a non-negative random int from a cryptographic source.</summary>
        private static int NextRandomInt()
        {
            // Four random bytes read from the platform's cryptographic generator.
            var bytes = new byte[4];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            // Clearing the sign bit keeps the value in 0..int.MaxValue. For example, bytes that
            // decode to -5 (0xFFFFFFFB) become 0x7FFFFFFB, which is 2147483643.
            return BitConverter.ToInt32(bytes, 0) & int.MaxValue;
        }

        /// <summary>
        /// Add RestartAgent script generation command to task
        /// </summary>
        private void AddRestartAgentWindowsCommands(
            Task task,
            int timeout,
            Guid agentIdentifier,
            string ip,
            string hostname,
            string requestHost)
        {
            //Build External URL from internal server ip
            var externalHost = ManagerUtils.GetExternalHttpsAddress(requestHost);
            // A short-lived context, independent of any caller transaction, holds the
            // auto-download record that the download URL below points at.
            using var daoContext = DaoContext.Create(false);
            var daoAutoDownload = daoContext.Create<DaoAutoDownload>();
            // The record is looked up by agent identifier, IP and hostname, and the first match is
            // reused. A repeated restart request for the same triple only increments
            // GetTaskQueueCounter.
            var autoDownload = daoAutoDownload.Find(agentIdentifier, ip, hostname).FirstOrDefault();
            if (autoDownload == null)
            {
                 // The identifiers are drawn only when a new record is needed.
                 int agentId, taskId;
                 do
                 {
                     // Both identifiers are non-positive (0 down to -2147483647). They are redrawn
                     // until no stored record has the same pair, so the pair picks out this record
                     // in the download URL.
                     agentId =  -NextRandomInt();
                     taskId = -NextRandomInt();
                 } while (daoAutoDownload.Find(agentId, taskId).Count > 0);

                // A new record starts with its counter at 1 and a UTC creation date.
                autoDownload = new AutoDownloadPoco
                {
                    AgentIdentifier = agentIdentifier,
                    IpAddress = ip,
                    Hostname = hostname,
                    AgentId = agentId,
                    TaskId = taskId,
                    GetTaskQueueCounter = 1,
                    CreationDate = DateTime.UtcNow
                };
                // Saved inside the context created above, which is disposed when the method
                // returns.
                daoAutoDownload.Save(autoDownload);
            }
            else
            {
                autoDownload.GetTaskQueueCounter++;
                // Only the counter changes; the identifiers stay the same, so the URL is stable
                // across restarts.
                daoAutoDownload.Update(autoDownload);
            }

            /* Add path to restart agent command */
            string tempFolder = $"C:\\Temp";
            /* Add batch generattion command */
            string batFullFilename = tempFolder + $"\\GetTaskQueueAgentNotFound.bat";

            /* Add batch download command */
            var dlModel = new DownloadModel
            {
                RessourceId = -1,
                TargetPath = tempFolder,
                Path = $"{externalHost}/{"download"}/{autoDownload.AgentId}/{autoDownload.TaskId}/-1"
            };
            // The URL is externalHost/download/{AgentId}/{TaskId}/-1, for example
            // .../download/-123/-456/-1 for a record with those identifiers. The file is targeted
            // at C:\Temp.
            var dlCmd = new DownloadCommand
            {
                DependsOn = 1,
                Model = dlModel,
                CommandName = "Download restart agent script",
                WebGuid = Guid.Parse("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF")
            };
            // Appended after the Linux command, so the task order is Linux restart, download,
            // launch.
            task.Commands.Add(dlCmd);

            /* Add start command to execute .bat */
            var launchCmdModel = new LaunchCmdModel
            {
                Path = "start " + batFullFilename,
                Timeout = (int) TimeSpan.FromMinutes(timeout).TotalMilliseconds
            };
            // Runs the batch file with `start`, using its full path inside the same folder the
            // download targets. The timeout uses the same minutes-to-milliseconds conversion as
            // the Linux command.
            var launchCmd = new LaunchCmdCommand
            {
                DependsOn = 1,
                Model = launchCmdModel,
                CommandName = "Execute RestartAgent script",
                WebGuid = Guid.Parse("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF")
            };

            task.Commands.Add(launchCmd);
        }

        /// <summary>
        /// Generate a task containing every commands needed to reboot agent
        /// </summary>
        public virtual IList<Task> GetRebootAgentTask(Guid agentIdentifier, HttpRequest httpRequest)
        {
            List<Task> tasks = new List<Task>();

            // IP and host name come from the HTTP request. They key the auto-download record and
            // appear in the log lines.
            var ip = httpRequest.UserHostAddress;
            var hostname = httpRequest.UserHostName;
            // The lambda passed with the restart_agent_timeout key returns 5. The value obtained
            // is treated as minutes by both command builders.
            var restartTimeout =
                DaoManagerConfiguration.GetConfig("restart_agent_timeout",
                    (value) => { return 5; });

            /* Create Task: */
            var task = new Task {TaskName = "Restart Agent"};

            /* Linux commands */
            AddRestartAgentLinuxCommands(task, restartTimeout);

            /* Windows commands */
            AddRestartAgentWindowsCommands(task, restartTimeout, agentIdentifier, ip, hostname, httpRequest.Url.Host);
            // The method never looks at the agent's OS; the single task carries commands for both
            // platforms.
            tasks.Add(task);

            // Logged at warning level because the agent is being told to restart.
            Logger.GetLogger(this).Warn("Need to restart agent !");
            Logger.GetLogger(this).Warn($"Send the restart agent script to agent: {agentIdentifier} [{hostname}@{ip}]");

            return tasks;
        }

        /// <summary>
        /// Start the CommandReceipt Thread.
        /// </summary>
        public void StartTaskResponseThread()
        {
            // Starts the response-dispatch loop in AgentTaskResponseEngine, with this engine as
            // the handler that processes each reply.
            AgentTaskResponseEngine.Instance.StartTaskReceiptResponse(this);
        }

        /// <summary>
        /// this method is a worker for the agentResponse agent.
        /// it takes an agentResponse from the queue once it is available and launch a thread to set the response
        /// </summary>
        public void TaskReceiptResponse()
        {
            AgentTaskResponseEngine agentTaskResponseEngine = AgentTaskResponseEngine.Instance;

            AgentTaskResponse agentTaskResponse;

            // Runs until Dequeue returns null. Each dequeued reply may wait below before a thread
            // is started for it.
            while ((agentTaskResponse = agentTaskResponseEngine.Dequeue()) != null)
            {
                // Waits while the same agent already has a reply in progress or no thread slot is
                // free. As a result, one agent's replies are processed one at a time and in the
                // order they were dequeued.
                while (!agentTaskResponseEngine.AgentIsNotWorking(agentTaskResponse.AgentIdentifier) ||
                       !agentTaskResponseEngine.IsAvailableToThread())
                {
                    agentTaskResponseEngine.Wait();
                }

                // Marked before the thread starts. TaskReceiptResponseRun clears the mark in its
                // finally block, which lets this agent's next reply through.
                agentTaskResponseEngine.AddAgentWorking(agentTaskResponse.AgentIdentifier);

                // A new thread per reply; how many run at once is limited only by
                // IsAvailableToThread.
                Thread thread = new Thread(TaskReceiptResponseRun);
                thread.Start(agentTaskResponse);
            }
        }

        /// <summary>
        /// Run the agent task response.
        /// </summary>
        private void TaskReceiptResponseRun(object response)
        {
            // Anything that is not an AgentTaskResponse returns at once.
            AgentTaskResponse agentTaskResponse = response as AgentTaskResponse;

            if (agentTaskResponse == null)
            {
                return;
            }

            // One transaction per reply. The handlers below begin, commit and close it themselves.
            DaoTransaction trans = daoFactory.CreateDaoTransaction();

            Guid agentIdentifier = agentTaskResponse.AgentIdentifier;
            try
            {
                // Three reply shapes are handled: a DeviceStatus, a WrapperMulti whose first two
                // entries are health and security, and a CommandResponse. Any other payload is
                // dropped without error.
                if (agentTaskResponse.Response is DeviceStatus deviceStatus)
                {
                    Utils.SetThreadName($"ResponseReceived_DeviceStatus_{agentIdentifier}");

                    ManageSecurityHealthResponse(
                        trans, agentIdentifier,
                        deviceStatus.Health, deviceStatus.Security);
                }
                else if (agentTaskResponse.Response is WrapperMulti wrapperMulti && wrapperMulti.Count >= 2)
                {
                    Utils.SetThreadName($"ResponseReceived_DeviceStatus_{agentIdentifier}");

                    // The `as` casts leave a model null when an entry has another type, and
                    // ManageSecurityHealthResponse skips null models.
                    var health = wrapperMulti[0] as DeviceHealthModel;
                    var security = wrapperMulti[1] as DeviceSecurityModel;

                    ManageSecurityHealthResponse(
                        trans, agentIdentifier,
                        health, security);
                }
                else if (agentTaskResponse.Response is CommandResponse commandResponse)
                {
                    // The thread name includes the response value's type, for example
                    // ResponseReceived_ModelError_<agent>.
                    Utils.SetThreadName(
                        $"ResponseReceived_{commandResponse.ResponseValue.GetType().Name}_{agentIdentifier}");

                    // Splits server-issued settings replies from replies to stored commands.
                    ProcessReceivedCommandResponse(trans, agentIdentifier, commandResponse);
                }
            }
            catch (Exception e)
            {
                _logger.Error($"Agent {agentIdentifier} has failed to process TaskReceiptResponseRun.", e);

                // Rolls back the failed work before a server-error result is written in a separate
                // transaction.
                trans.Rollback();

                //Sets command result as a server error
                SetCommandResultAsServerErrorResult(agentTaskResponse, agentTaskResponse.AgentIdentifier);
            }
            finally
            {
                // Runs after success and after errors, so the dispatcher loop can start this
                // agent's next reply.
                AgentTaskResponseEngine.Instance.RemoveAgentWorking(agentIdentifier);
            }
        }

        /// <summary>
        /// Process received pulse response.
        /// </summary>
        /// <param name="daoTransaction">The DAO transaction associated to the response.</param>
        /// <param name="agentIdentifier">The agent identifier.</param>
        /// <param name="commandResponse">The command response.</param>
        private void ProcessReceivedCommandResponse(DaoTransaction daoTransaction, Guid agentIdentifier, CommandResponse commandResponse)
        {
            // Replies carrying the all-F WebGuid are not matched to a stored command; their model
            // is handled directly. The server issues such commands itself, for example the
            // pulse-frequency SettingsCommand from TaskGetQueue.
            if (commandResponse.WebGuid == Guid.Parse("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF"))
            {
                ProcessReceivedResponseModel(daoTransaction, agentIdentifier, commandResponse.ResponseValue);
            }
            else
            {
                // Every other reply is matched by WebGuid against stored commands and recorded.
                TaskReceiptResponse(daoTransaction, agentIdentifier, commandResponse);
            }
        }

        /// <summary>
        /// Process received pulse response model.
        /// </summary>
        /// <param name="daoTransaction">The DAO transaction associated to the response.</param>
        /// <param name="agentIdentifier">The agent identifier.</param>
        /// <param name="model">The received model.</param>
        private void ProcessReceivedResponseModel(DaoTransaction daoTransaction, Guid agentIdentifier, IModel model)
        {
            // Only a SettingsModel is handled: its pulse frequency is written to both the
            // last-pulse record and the agent. A null model is ignored silently, and any other
            // model is only logged.
            if (model is SettingsModel settingsModel)
            {
                daoTransaction.Begin();
                DaoLastPulse daoLastPulse = daoFactory.CreateDaoLastPulse(daoTransaction);

                DaoAgent daoAgent = daoFactory.CreateDaoAgent(daoTransaction);
                AgentPoco agent = daoAgent.Get(agentIdentifier);

                // For an unknown agent nothing is committed, but the session is still closed.
                if (agent != null)
                {
                    // When the agent has no last-pulse record yet, only the agent's own PulseDelay
                    // is updated.
                    LastPulsePoco lastPulse = daoLastPulse.Get(agent.Id);
                    if (lastPulse != null)
                    {
                        lastPulse.PulseDelay = settingsModel.PulseFrequency;
                        daoLastPulse.Update(lastPulse);
                    }

                    agent.PulseDelay = settingsModel.PulseFrequency;
                    daoAgent.Update(agent);
                    daoTransaction.Commit();
                }

                daoTransaction.CloseSession();
            }
            else if (model != null)
            {
                Logger.GetLogger(this).Warn($"Try to process a model that is not supported actually: {model.GetType()}");
            }
        }

        /// <summary>
        /// Sets the command result as server error.
        /// </summary>
        private void SetCommandResultAsServerErrorResult(AgentTaskResponse taskResponse, Guid agentIdentifier)
        {
            // A fresh transaction, because the one used for the reply has just been rolled back.
            DaoTransaction trans = daoFactory.CreateDaoTransaction();

            try
            {
                // Only CommandResponse payloads are converted. The original ResponseValue is
                // replaced with a ModelError whose parameter is the agent identifier, then
                // recorded like a normal reply.
                if (taskResponse.Response is CommandResponse commandResponse)
                {
                    commandResponse.ResponseValue = new ModelError
                    {
                        MessageNumber = 0x01001003,
                        MessageParams = new[] { agentIdentifier.ToString() },
                    };

                    // If recording fails again, for example because the agent no longer exists,
                    // the error is logged and this transaction rolled back; nothing is rethrown.
                    TaskReceiptResponse(trans, agentIdentifier, taskResponse.Response as CommandResponse);
                }
            }
            catch (Exception e)
            {
                _logger.Error($"Agent {agentIdentifier} has failed to set this command result as a server error", e);

                trans.Rollback();
            }
        }

        /// <summary>
        /// Applies a health and/or a security report to the agent using the fixed 2.9.0 manager
        /// adapter and saves after each model. A null transaction does nothing, and the transaction
        /// is committed and closed even when the agent is unknown.
        /// </summary>
        private void ManageSecurityHealthResponse(DaoTransaction transaction, Guid agentIdentifier, DeviceHealthModel healthModel, DeviceSecurityModel securityModel)
        {
            Utils.SetThreadName($"ManageSecurityHealth_{agentIdentifier}");

            if (transaction != null)
            {
                transaction.Begin();
                DaoAgent daoAgent = daoFactory.CreateDaoAgent(transaction);
                AgentPoco agent = daoAgent.Get(agentIdentifier);

                if (agent != null)
                {
                    Miletia.Dao.Adapter.ManagerAdapter managerAdapter =
                        new Miletia.Dao.Adapter.Manager.ManagerAdapter_2_9_0(transaction);

                    if (healthModel != null)
                    {
                        // Loaded through the adapter rather than copied field by field; the
                        // adapter decides which agent properties change.
                        managerAdapter.Load(agent, healthModel);
                        daoAgent.SaveOrUpdate(agent);
                    }

                    if (securityModel != null)
                    {
                        managerAdapter.Load(agent, securityModel);
                        daoAgent.SaveOrUpdate(agent);
                    }
                }
                
                // Commits even when no agent was found, in which case there is nothing to write.
                transaction.Commit();
                transaction.CloseSession();
            }
        }

        /// <summary>
        /// Process the command response of an Android agent.
        /// </summary>
        public void ProcessAndroidCommandResponse(
            DaoTransaction daoTransaction,
            AgentPoco agent,
            CommandResponse commandResponse)
        {
            if (daoTransaction == null)
            {
                throw new ArgumentNullException(nameof(daoTransaction));
            }

            if (agent == null)
            {
                throw new ArgumentNullException(nameof(agent));
            }

            if (commandResponse == null)
            {
                throw new ArgumentNullException(nameof(commandResponse));
            }

            // Only Android agents pass; their reply then goes through the same recording path as
            // any agent reply.
            if (agent.OSFamily != OSFamily.Android)
            {
                throw new ArgumentException("Only Android agent can be processed");
            }

            TaskReceiptResponse(daoTransaction, agent.AgentIdentifier, commandResponse);
        }

        /// <summary>
        /// Records one reply inside the given transaction, then commits and closes it.
        /// ReceiptMonitoringResponse runs first because it may create a task and rewrite the
        /// reply's WebGuid to the first new command's guid, which ProcessCommandResponse then
        /// finds. MonitoringManagement runs last and reopens the transaction if
        /// ProcessCommandResponse committed it.
        /// </summary>
        private void TaskReceiptResponse(DaoTransaction transaction, Guid agentIdentifier, CommandResponse commandResponse)
        {
            // A null transaction silently skips the reply.
            if (transaction == null) { return; }

            transaction.Begin(true);

            DaoAgent daoAgent = daoFactory.CreateDaoAgent(transaction);
            AgentPoco agent = daoAgent.Get(agentIdentifier);

            // An unknown agent throws. In TaskReceiptResponseRun this leads to a rollback and an
            // attempt to record a server error.
            if (agent == null)
            {
                throw new ObjectNotFoundException(agentIdentifier, typeof(AgentPoco));
            }

            // Queues interceptor actions by reply type: an inventory queues System and Network
            // compliance plus applications, a configuration tag inventory queues Security and
            // Software, and a monitoring rule queues Hardware. Without an interceptor on the
            // transaction, nothing is queued.
            switch (commandResponse.ResponseValue)
            {
                case GenerateInventoryModel _:
                    transaction.Interceptor?.AddInterceptorAction(
                        new CompliancePropertiesInterceptorAction(
                            nameof(TaskReceiptResponse),
                            new[] { agent.Id }, 
                            ConformityPropertyType.System,
                            ConformityPropertyType.Network));
                    transaction.Interceptor?.AddInterceptorAction(
                        new ApplicationsInterceptorAction(nameof(TaskReceiptResponse), agent.Id));
                    break;
                case ConfigurationTagInventoryModel _:
                    transaction.Interceptor?.AddInterceptorAction(
                        new CompliancePropertiesInterceptorAction(nameof(TaskReceiptResponse),
                            new[] { agent.Id }, ConformityPropertyType.Security, ConformityPropertyType.Software));
                    break;
                case MonitoringRuleModel _:
                    transaction.Interceptor?.AddInterceptorAction(
                        new CompliancePropertiesInterceptorAction(nameof(TaskReceiptResponse),
                            new[] { agent.Id }, ConformityPropertyType.Hardware));
                    break;
            }

            //manage system info
            ReceiptMonitoringResponse(
                transaction, agent, commandResponse as CommandResponseMonitoring, daoAgent);

            //Look for a command response corresponding to the guid received and update it.
            ProcessCommandResponse(transaction, agent, commandResponse);

            //Manage monitoring info
            MonitoringManagement(transaction, agent, commandResponse);
            // The final commit also covers the monitoring-rule changes made after
            // ProcessCommandResponse's own commit.
            transaction.Commit();
            transaction.CloseSession();

            // Refreshes run after the close, so the web side reads committed data.
            _asyncEngine.RefreshDevicesList();
            _asyncEngine.RefreshDevicesOverview();
            _asyncEngine.RefreshTasksList(TaskType.Agents);
            _asyncEngine.RefreshCommandsList();
        }

        /// <summary>
        /// Process command responses to set properties
        /// </summary>
        private void ProcessCommandResponse(DaoTransaction transaction, AgentPoco agent, CommandResponse commandResponse)
        {
            // A null transaction throws, while a null agent or reply simply returns.
            if (transaction == null) { throw new ArgumentNullException(nameof(transaction)); }
            if (agent == null) { return; }
            if (commandResponse == null) { return; }

            // The stored command is looked up by the reply's WebGuid, which the agent copies from
            // the command it ran.
            CommandPoco commandPoco = daoFactory.CreateDaoCommand(transaction).Get(commandResponse.WebGuid);
            // A reply with no matching command is logged and dropped, and in that case the agent
            // is not saved either.
            if (commandPoco == null) { _logger.Warn($"Unable to find the command related to the response. (identifier: {commandResponse.WebGuid}"); return; }

            // Is a blocking command?
            if (commandPoco == agent.BlockingCommand)
            {
                // Any reply to the blocking command releases the agent's block, whatever the
                // result.
                agent.BlockingCommand = null;
            }

            DaoCommandResponse daoCommandResponsePoco = daoFactory.CreateDaoCommandResponse(transaction);
            // The response row is looked up for this agent and command; each agent assigned the
            // command has its own row.
            CommandResponsePoco commandResponsePoco = daoCommandResponsePoco.Get(agent, commandPoco.Guid);
            // Rows already in a final state are not reloaded, so a duplicate or late reply cannot
            // overwrite a finished result. The agent is still saved further down.
            if (commandResponsePoco != null && !commandResponsePoco.ResponseState.IsFinalState())
            {
                IManagerAdapter managerAdapter = GetManagerAdapter(transaction, agent, commandPoco.BinaryCommand);
                // The adapter copies the reply into the row, including its ResponseState, which
                // the steps below read.
                managerAdapter.Load(commandResponsePoco, commandResponse);

                // Set response date stop if needed
                SetCommandResponseDateStop(commandResponsePoco);

                // Marks the row as persisted before the persistence-mode flags are derived from
                // its new state.
                commandResponsePoco.Persisted = true;
                SetAgentPersistenceState(agent, commandResponsePoco);

                // Process command response by binary command
                ICommand<IModelCommand> binaryCommand = commandResponsePoco.Command.BinaryCommand;

                // Success command response
                if (commandResponse.ResponseValue is IModelCommand modelResponse)
                {
                    // Success means an IModelCommand reply value and failure means IModelError.
                    // Other value types get neither handler but still pass through the
                    // command-specific step below.
                    ProcessCommandResponseSuccess(transaction, managerAdapter, agent, binaryCommand, modelResponse, commandResponsePoco.Id);
                }

                // Error command response
                else if (commandResponse.ResponseValue is IModelError modelError)
                {
                    ProcessCommandResponseFailure(transaction, binaryCommand, modelError, commandResponsePoco.Id);
                }

                // Process command response by special binary command (to override) before updating DAO
                ProcessCommandResponseByBinary(transaction, agent, binaryCommand, commandResponse, commandResponsePoco);

                // Saved after the command-specific step, so changes such as the VNC Warning-to-Ok
                // promotion are stored.
                daoCommandResponsePoco.Update(commandResponsePoco);
            }

            //Saving modification.
            DaoAgent daoAgent = daoFactory.CreateDaoAgent(transaction);

            // The agent is saved and committed even when no row was loaded, which persists a
            // cleared BlockingCommand.
            daoAgent.Update(agent);
            transaction.Commit();

            // Task roll-up runs only for rows with a start date; DateTime.MinValue means none has
            // been set.
            if (commandResponsePoco != null && commandResponsePoco.DateStart != DateTime.MinValue)
            {
                UpdateTaskAssigned(transaction, commandResponsePoco);
            }
        }

        /// <summary>
        /// Get the appropriate manager adapter.
        /// </summary>
        private IManagerAdapter GetManagerAdapter(DaoTransaction transaction, AgentPoco agent, ICommand<IModelCommand> binaryCommand)
        {
            // Chooses the adapter in three steps. A plugin command uses its plugin's DAO adapter,
            // and an Android agent or an agent with a blank DeviceAgentVersion gets the latest
            // adapter. Everything else, including a plugin with no DAO or a null adapter, falls
            // back to the adapter the factory picks for the agent.
            IManagerAdapter adapter = null;
            if (binaryCommand is PluginCommand pluginCommand)
            {
                var dao = _pluginsManager.GetPluginExtension<IPluginDao>(pluginCommand.PluginID);
                if (dao != null)
                {
                    adapter = dao.GetManagerAdapter(transaction);
                }
            }
            // Pulses command OR if the agent isn't registered (empty DeviceAgentVersion)
            else if (agent.OSFamily == OSFamily.Android || string.IsNullOrWhiteSpace(agent.DeviceAgentVersion))
            {
                adapter = adapterFactory.GetLastAdapter(transaction);
            }

            return adapter ?? adapterFactory.GetManagerAdapter(agent, transaction);
        }

        /// <summary>
        /// Sets the command response date stop depending on the state of the command response.
        /// </summary>
        /// <param name="commandResponsePoco">The command response.</param>
        private void SetCommandResponseDateStop(CommandResponsePoco commandResponsePoco)
        {
            // Only these five states stamp DateStop; others, such as Waiting or Scheduled, leave
            // it as it was. They are the same five states that CheckTaskEnded counts as ended.
            switch (commandResponsePoco.ResponseState)
            {
                case ResponseState.Ok:
                case ResponseState.Warning:
                case ResponseState.Error:
                case ResponseState.ServerError:
                case ResponseState.Updated:
                    commandResponsePoco.DateStop = DateTime.Now;
                    break;
            }
        }

        /// <summary>
        /// Sets the agent persistence state.
        /// </summary>
        /// <param name="agent">The agent.</param>
        /// <param name="commandResponsePoco">The command response.</param>
        private void SetAgentPersistenceState(AgentPoco agent, CommandResponsePoco commandResponsePoco)
        {
            // Only an Ok reply changes the persistence flags. StartPersistantModeCommand sets both
            // the current and the future flag, and EndPersistantModeCommand clears both; any other
            // state leaves them unchanged.
            switch (commandResponsePoco.ResponseState)
            {
                case ResponseState.Ok:
                    {
                        if (commandResponsePoco.Command.BinaryCommand is StartPersistantModeCommand)
                        {
                            agent.IsInPersistance = true;
                            agent.IsInPersistanceFuture = true;
                        }
                        else if (commandResponsePoco.Command.BinaryCommand is EndPersistantModeCommand)
                        {
                            agent.IsInPersistance = false;
                            agent.IsInPersistanceFuture = false;
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Process success response of a command.
        /// </summary>
        private void ProcessCommandResponseSuccess(DaoTransaction transaction, IManagerAdapter managerAdapter,
            AgentPoco agent, ICommand<IModelCommand> binaryCommand, IModelCommand modelResponse, int responseId)
        {
            // Loads the lazily loaded processor collection before cloning, so the snapshot of the
            // old agent has it filled.
            if (agent.Inventory?.Processors != null)
                NHibernateUtil.Initialize(agent.Inventory.Processors);

            // OldAgent is cloned before UpdateAgentFromModel and Agent after it, giving triggers a
            // before/after pair.
            var agentChangedTriggerData = new AgentChangedTriggerData
            {
                OldAgent = agent.Clone() // Save state before update
            };

            // A false return only logs a warning naming the command (CommandName, or the type name
            // when the name is blank); processing continues.
            if (!managerAdapter.Parser.UpdateAgentFromModel(agent, modelResponse))
            {
                string commandName = !string.IsNullOrWhiteSpace(binaryCommand.CommandName)
                    ? binaryCommand.CommandName
                    : binaryCommand.GetType().Name;
                _logger.Warn($"Agent was not updated by the command: {commandName}");
            }

            agentChangedTriggerData.Agent = agent.Clone();

            // Switches on the model of the command that was sent, not on the reply's model.
            switch (binaryCommand.Model)
            {
                case FlushAgentCommandQueueModel _:
                    // A successful queue flush also releases the agent's blocking command.
                    agent.BlockingCommand = null;
                    break;

                case ChangeCertificateModel _:
                    _asyncEngine.RefreshCertificatesList();
                    break;

                // Set the wuauserv startup mode
                case ChangeServiceStartModeModel service:
                {
                    // Only the wuauserv start mode feeds patch-management data; other service
                    // changes do nothing here.
                    if (service.ServiceName == "wuauserv")
                    {
                        PatchManagementEngine.Instance.UpdatePatchManagementAgentInformation(transaction, agent, service.StartMode);
                    }

                    break;
                }

                // A successful inventory may move the agent into its Active Directory group and
                // queues a SucceededInventory trigger with the before/after snapshots.
                case GenerateInventoryModel _:
                    CheckAndMoveAgentInActiveDirectoryGroup(transaction, agent);
                    if (agentChangedTriggerData.Agent != null)
                    {
                        transaction.Interceptor?.AddInterceptorAction(new TriggeredScenarioInterceptorAction("SucceededInventory", agentChangedTriggerData));
                    }

                    break;

                    case FileArchiveModel archive:
                    {
                        // An IncidentId of 0 sends no mail; SendAdvancedMailNotification also
                        // rejects values of 0 or below.
                        if (archive.IncidentId != 0)
                        {
                            SendAdvancedMailNotification(transaction, responseId, archive.IncidentId);
                        }

                        break;
                    }
            }
        }

        /// <summary>
        /// Process failure response of a command.
        /// </summary>
        private void ProcessCommandResponseFailure(DaoTransaction transaction, ICommand<IModelCommand> binaryCommand, IModelError modelError, int responseId)
        {
            /* Send email notification */
            if (binaryCommand.Model is FileArchiveModel fileArchive && fileArchive.IncidentId != 0)
            {
                // On failure the mail carries the error text instead of an attached file.
                SendAdvancedMailNotification(transaction, responseId, fileArchive.IncidentId, ManagerCommon.GetModelMessage(modelError.GetResult<IModelError>()));
            }
        }

        /// <summary>
        /// Method use to be override for additional process by command response.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        /// <param name="agent"></param>
        /// <param name="binaryCommand">The binary command.</param>
        /// <param name="commandResponse">The command response.</param>
        /// <param name="commandResponsePoco"></param>
        private void ProcessCommandResponseByBinary(DaoTransaction transaction, AgentPoco agent, ICommand<IModelCommand> binaryCommand, CommandResponse commandResponse,
            CommandResponsePoco commandResponsePoco)
        {
            // Only two command types get extra handling here; all others pass through unchanged.
            switch (binaryCommand)
            {
                case VncProxyCommand _:
                    {
                        // A VncProxyCommand ending in Warning is stored as Ok. The VNC engine
                        // still receives the original reply value.
                        if (commandResponsePoco.ResponseState ==
                            ResponseState.Warning)
                        {
                            commandResponsePoco.ResponseState =
                                ResponseState.Ok;
                        }

                        ProcessVncProxyCommandResponse(transaction, agent, commandResponse.ResponseValue);
                        break;
                    }

                case UninstallApplicationCommand _:
                    {
                        // The agent's inventory change is saved with the agent later in
                        // ProcessCommandResponse.
                        ProcessUninstallApplicationCommandResponse(agent, commandResponse.ResponseValue);
                        break;
                    }
            }
        }

        /// <summary>
        /// Process response of a VncProxyCommand.
        /// </summary>
        /// <param name="transaction"></param>
        private void ProcessVncProxyCommandResponse(DaoTransaction transaction, AgentPoco agent, IModel modelResponse)
        {
            using DaoContext dao = DaoContext.Create(daoFactory, transaction);
            // A VncProxyModel registers the repeater first when the action is Register, then
            // updates the stored VNC state in either case. An error or warning reply stops the
            // agent's connection.
            if (modelResponse is VncProxyModel proxyModel)
            {
                if (proxyModel.Action == VncProxyAction.Register)
                {
                    _vncSecureEngine.EnableConnection(
                        proxyModel.RepeaterId);
                }

                _vncSecureEngine.UpdateVnc(dao, proxyModel.RepeaterId, agent);
            }
            else if (modelResponse is IModelError || modelResponse is IModelWarning)
            {
                _vncSecureEngine.StopConnection(dao, agent, true);
            }
        }

        /// <summary>
        /// Process response of a UninstallApplicationCommand.
        /// </summary>
        private void ProcessUninstallApplicationCommandResponse(AgentPoco agent, IModel modelResponse)
        {
            // Only an ApplicationsModel reply removes anything from the inventory; other reply
            // types leave it unchanged.
            if (modelResponse is ApplicationsModel appModel)
            {
                if (agent.Inventory?.ApplicationsInstalled != null)
                {
                    // When several installed applications share the name, the first one is removed.
                    ApplicationInstalledPoco app = agent.Inventory.ApplicationsInstalled.FirstOrDefault(x => x.Name == appModel.Name);
                    // When no installed application has that name, the inventory is left
                    // unchanged.
                    if (app != default)
                    {
                        agent.Inventory.ApplicationsInstalled.Remove(app);
                    }
                }
            }
        }

        /// <summary>
        /// Check and move agent in active directory group.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        /// <param name="agent">Agent to move</param>
        private void CheckAndMoveAgentInActiveDirectoryGroup(DaoTransaction transaction, AgentPoco agent)
        {
            if (transaction == null)
            {
                throw new ArgumentNullException(nameof(transaction));
            }

            if (agent == null)
            {
                throw new ArgumentNullException(nameof(agent));
            }

            // Check if agent is already a manual group
            if (agent.Group != null && !(agent.Group is GroupActiveDirectory))
            {
                // Agents in a manual group stay there. Only agents with no group, or already in an
                // Active Directory group, can be moved.
                _logger.Info("Agent is in manual group, don't perform AD moving");
                return;
            }

            // Reads the agent's Active Directory path and the group tree built from it.
            var daoGroupActiveDirectory = daoFactory.CreateDaoGroupActiveDirectory(transaction);

            // Get the AD group path for the agent
            ActiveDirectoryGroupPathPoco adGroupPath = daoGroupActiveDirectory.GetActiveDirectoryGroupPath(agent);
            if (adGroupPath == null)
            {
                _logger.Info($"No AD group path found for agent {agent.AgentIdentifier}");
                return;
            }

            // Check if agent is already in the good group
            if (adGroupPath.AgentGroupUpToDate)
            {
                // The flag avoids resolving the path again on later inventories.
                _logger.Info($"The AD group for the agent {agent.AgentIdentifier} is already up-to-date");
                return;
            }

            // The root name taken from the path selects the Active Directory root group.
            // GetAdGroupsForAgent then resolves the path below that root into a chain whose last
            // non-null entry is the target group.
            var rootAdName = ADGroupUtils.GetRootADname(adGroupPath.Path);
            if (string.IsNullOrWhiteSpace(rootAdName))
            {
                _logger.Error($"Unable to find the AD root name from {adGroupPath.Path}");
                return;
            }

            GroupActiveDirectory rootGroup = daoGroupActiveDirectory.GetADRootGroupFromName(rootAdName);
            if (rootGroup == null)
            {
                _logger.Error($"Unable to find the AD root group with name {rootAdName}");
                return;
            }

            IList<GroupActiveDirectory> adGroups = ADGroupUtils.GetAdGroupsForAgent(adGroupPath.Path, rootGroup);
            GroupActiveDirectory lastGroup = adGroups?.Last(x => x != null);
            if (lastGroup == null)
            {
                _logger.Error($"Unable to find the final AD group from path {adGroupPath.Path}");
                return;
            }

            // Check again if agent is already in the good group
            if (agent.Group == lastGroup)
            {
                // Already in the target group: only the up-to-date flag is stored, so later
                // inventories stop at the earlier check.
                _logger.Info($"The current group of the agent is already the wanted AD group {lastGroup.Name} ({lastGroup.Id})");
                adGroupPath.AgentGroupUpToDate = true;
                transaction.Session.Update(adGroupPath);
                return;
            }

            // Builds a move command for the agent; a null result ends the method with the flag
            // left unset, so the next inventory tries again.
            CommandPoco moveCommand = ADGroupUtils.CreateMoveInGroupCommand(lastGroup.Id, agent);
            if (moveCommand == null)
            {
                _logger.Error($"Unable to create the command for moving agent {agent.AgentIdentifier} to the AD group {lastGroup.Name} ({lastGroup.Id})");
                return;
            }

            _logger.Info($"Move agent {agent.AgentIdentifier} to the AD group {lastGroup.Name} ({lastGroup.Id})");
            // The move is published as a policies command, not applied here. The flag is set at
            // once, so the group is not checked again until something clears it.
            Publisher.PublishPoliciesCommands(transaction, moveCommand);
            adGroupPath.AgentGroupUpToDate = true;
            transaction.Session.Update(adGroupPath);
        }

        /// <summary>
        /// Sends the mail notifications of the recipes related to an incident.
        /// </summary>
        /// <param name="transaction">The dao transaction.</param>
        /// <param name="responseId">The incident command related response identifier</param>
        /// <param name="incidentId">The incident identifier.</param>
        /// <param name="errorMessage">The error message</param>
        private void SendAdvancedMailNotification(DaoTransaction transaction, int responseId, int incidentId, string errorMessage = null)
        {
            if (transaction == null)
            {
                throw new ArgumentNullException(nameof(transaction));
            }

            // Identifiers of 0 or below are rejected before any lookup.
            if (responseId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(responseId));
            }

            if (incidentId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(incidentId));
            }

            var daoIncident = daoFactory.CreateDaoIncidentManagement(transaction);
            var incident = daoIncident.GetIncidentFromId(incidentId);
            // The incident's monitoring rule selects the recipes whose trigger is IncidentOpened.
            var monitoringRule = incident.MonitoringRule;

            // 1) Get recipes related to the incident (SendMail)
            IList<RecipePoco> recipes = AutomaticPoliciesEngine.GetRecipesForTriggerTypeAndRule(
                daoFactory.CreateDaoRecipe(transaction), monitoringRule, TriggerType.IncidentOpened);

            // With no matching recipe, nothing is built or published.
            if (recipes == null || recipes.Count == 0)
            {
                _logger.Warn($"No recipes found for incident {incidentId} with trigger type IncidentOpened");
                return;
            }

            var fileAgent = default(FileAgentPoco);
            // Without an error message, the file collected for this response is attached; with
            // one, the mail carries the error text and no file.
            if (errorMessage == null)
            {
                fileAgent = daoFactory.CreateDaoFileAgent(transaction).GetFromResponseId(responseId);
            }

            // 2) Constructs mail
            MailSendModel mail = SendNotificationTools.PrepareMailNotificationForOpenedIncident(incident, null, fileAgent, errorMessage);

            // 3) Send mail
            foreach (RecipePoco recipe in recipes)
            {
                if (recipe != null)
                {
                    CommandPoco commandPoco = null;

                    var settings = recipe.ActionSetting.Settings;

                    // Two action types produce a command. Advanced notifications send to numeric
                    // mail-group ids plus plain addresses; mail-with-attachment uses mailing
                    // lists, addresses and custom fields. Any other settings type publishes
                    // nothing.
                    switch (settings)
                    {
                        case SendAdvancedNotificationAction sendAdvancedNotificationAction:
                            var mailGroupIds = sendAdvancedNotificationAction.MailGroupIds
                                .Select(x =>
                                {
                                    // Ids that are not integers are dropped; for example, ["3",
                                    // "x", "7"] becomes [3, 7].
                                    if (int.TryParse(x, out var y))
                                    {
                                        return (int?)y;
                                    }

                                    return null;
                                })
                                .Where(x => x.HasValue)
                                .Select(x => x.Value)
                                .ToArray();

                            commandPoco = SendNotificationTools.CreateCommand(mail, mailGroupIds, sendAdvancedNotificationAction.Mails);
                            break;

                        case SendMailWithAttachmentAction sendMailWithAttachmentAction:
                            commandPoco = SendNotificationTools.CreateCommand(transaction, incident.Agent, mail,
                                sendMailWithAttachmentAction.MailingLists, sendMailWithAttachmentAction.EmailAddresses,
                                sendMailWithAttachmentAction.CustomFields);
                            break;
                    }

                    if (commandPoco != null)
                    {
                        // Each recipe publishes its own command within the caller's transaction.
                        Publisher.PublishPoliciesCommands(transaction, commandPoco);
                    }
                }
            }
        }

        /// <summary>
        /// Monitoring responses management
        /// </summary>
        /// <param name="transaction">The transaction</param>
        /// <param name="agent">The agent</param>
        /// <param name="commandResponse">The response of commands</param>
        private void MonitoringManagement(DaoTransaction transaction, AgentPoco agent, CommandResponse commandResponse)
        {
            // Reopens the transaction, because ProcessCommandResponse commits it before this step
            // runs.
            if (!transaction.IsActive)
            {
                transaction.Begin();
            }

            switch (commandResponse.ResponseValue)
            {
                case MonitoringRuleModel monitoringRuleModel:
                    // A monitoring-rule reply is handled by the overload that switches on its
                    // action.
                    MonitoringManagement(transaction, agent, monitoringRuleModel);
                    break;

                case GenerateInventoryModel generateInventoryModel:
                    // An inventory carries the agent's exported configuration; each
                    // MonitoringRuleCommand with a model in it is replayed as though it had been
                    // received on its own.
                    foreach (MonitoringRuleModel model in generateInventoryModel.ExportConfigurationModel.Commands
                        .Where(x => x is MonitoringRuleCommand)
                        .Cast<MonitoringRuleCommand>().Where(x => x.Model != null).Select(x => x.Model).ToList())
                    {
                        MonitoringManagement(transaction, agent, model);
                    }
                    break;
            }
        }

        /// <summary>
        /// Manage responses of System Info
        /// </summary>
        /// <param name="transaction">Db transaction</param>
        /// <param name="agent">The agent sending the info</param>
        /// <param name="commandResponseMonitoring">The response of command alert</param>
        /// <param name="daoAgent"></param>
        private void ReceiptMonitoringResponse(DaoTransaction transaction, AgentPoco agent, CommandResponseMonitoring commandResponseMonitoring, DaoAgent daoAgent)
        {
            // Only the first monitoring reply for a rule (IsFirst) creates a task; later replies
            // do nothing here.
            if (commandResponseMonitoring != null && commandResponseMonitoring.IsFirst)
            {
                // The rule is found by the reply's WebGuid before UpdateTaskFromTemplate replaces
                // that guid.
                MonitoringRulePoco monitoringRulePoco = daoFactory.CreateDaoMonitoringRule(transaction, null).Get(commandResponseMonitoring.WebGuid);
                if (agent != null && monitoringRulePoco != null)
                {
                    TemplatePoco templatePoco = monitoringRulePoco.Template;
                    if (templatePoco != null)
                    {
                        // Stamps the template with this monitoring rule as its latest publisher,
                        // in UTC.
                        templatePoco.LastPublicationDate = DateTime.UtcNow;
                        templatePoco.LastPublisherType = PublisherType.Monitoring;
                        templatePoco.LastPublisherId = monitoringRulePoco.Id;
                    }

                    // Passes the reply itself, so the WebGuid rewrite inside is visible to
                    // ProcessCommandResponse afterwards.
                    TaskPoco taskPoco = UpdateTaskFromTemplate(transaction, templatePoco, agent, commandResponseMonitoring);
                    // UpdateTaskFromTemplate returns null when the template is missing. No task
                    // is created then.
                    if (taskPoco == null)
                    {
                        return;
                    }

                    taskPoco.PublisherType = PublisherType.Monitoring;
                    taskPoco.PublisherId = monitoringRulePoco.Id;

                    // Creates a new assignment of the task to this agent.
                    TaskAssignedPoco taskAssignedPoco = UpdateTaskAssigned(transaction, agent, taskPoco);

                    // Adds a response row per task command for this agent, so the agent's replies
                    // to them can be recorded.
                    UpdateCommandsInTask(transaction, taskPoco, taskAssignedPoco, agent);

                    daoAgent.SaveOrUpdate(agent);

                    // Fires a TaskCompleted trigger immediately after the task is created, with
                    // Monitoring as publisher type and the rule id as publisher.
                    Publisher.CreateAndPerformTaskDataTrigger(taskPoco, taskAssignedPoco, transaction, TriggerType.TaskCompleted, false, PublisherType.Monitoring, monitoringRulePoco.Id);
                }
            }
        }

        /// <summary>
        /// Updates the commands in task.
        /// </summary>
        private void UpdateCommandsInTask(DaoTransaction transaction, TaskPoco task, TaskAssignedPoco taskAssigned, AgentPoco agent)
        {
            if (task != null && task.Commands != null)
            {
                var commandResponseDao = daoFactory.CreateDaoCommandResponse(transaction);
                foreach (CommandPoco c in task.Commands)
                {
                    // Commands whose Responses collection is null get no row.
                    if (c != null && c.Responses != null)
                    {
                        var commandResponsePoco = new CommandResponsePoco
                        {
                            TaskAssigned = taskAssigned,
                            Command = c,
                        };
                        c.Responses.Add(commandResponsePoco);

                        // If the task is scheduled later than now, its rows stay Scheduled.
                        // Otherwise they start as Waiting and are already marked taken and
                        // acknowledged, which keeps them out of the not-taken queue that
                        // TaskQueueProcess reads.
                        if (taskAssigned != null && taskAssigned.Task != null &&
                            taskAssigned.Task.DateScheduled > DateTime.Now)
                        {
                            commandResponsePoco.ResponseState = ResponseState.Scheduled;
                        }
                        else
                        {
                            commandResponsePoco.ResponseState = ResponseState.Waiting;
                            commandResponsePoco.Taken = true;
                            commandResponsePoco.Ack = true;
                        }

                        // Persistence commands set only the future flag here; the current flag
                        // changes when their reply comes back Ok.
                        if (c.BinaryCommand is StartPersistantModeCommand ||
                            c.BinaryCommand is EndPersistantModeCommand)
                        {
                            agent.IsInPersistanceFuture = c.BinaryCommand is StartPersistantModeCommand;
                        }

                        commandResponseDao.SaveOrUpdate(commandResponsePoco);
                    }
                }
            }
        }

        /// <summary>
        /// Creates and saves a new assignment on every call; it does not look for an existing one.
        /// </summary>
        private TaskAssignedPoco UpdateTaskAssigned(DaoTransaction transaction, AgentPoco agent, TaskPoco task)
        {
            var taskAssigned = new TaskAssignedPoco(agent, task);

            daoFactory.CreateDaoTaskManager(transaction).SaveOrUpdate(taskAssigned);

            return taskAssigned;
        }

        /// <summary>
        /// Creates task from the task template and the monitoring response
        /// </summary>
        /// <param name="transaction">The transaction</param>
        /// <param name="template">The task template</param>
        /// <param name="agent">The agent</param>
        /// <param name="commandResponse">The response of monitoring</param>
        private TaskPoco UpdateTaskFromTemplate(DaoTransaction transaction, TemplatePoco template, AgentPoco agent, CommandResponseMonitoring commandResponse)
        {
            TaskPoco taskPoco = null;

            if (template != null && agent != null && commandResponse != null)
            {
                // Hidden, due now (UTC), with one remaining run, and named "Monitoring -
                // <template> - <machine>", for example "Monitoring - Disk - PC01".
                taskPoco = new TaskPoco
                {
                    DateScheduled = DateTime.UtcNow,
                    Remaining = 1,
                    Hidden = true,
                    Name = string.Format("Monitoring - {0} - {1}", template.Name, agent.MachineName),
                    State = TaskPoco.TaskResponseState.InProgress,
                    TemplateSource = template
                };

                // Template commands are paired in order with the guids the agent sent, and null
                // template entries use no guid. Example: three template commands and two guids
                // give two commands, and the third is skipped.
                if (commandResponse.ListOfGuid != null && template.Commands != null && commandResponse.ListOfGuid.Count > 0)
                {
                    // The reply's WebGuid becomes the first guid, so ProcessCommandResponse later
                    // finds the first new command.
                    commandResponse.WebGuid = commandResponse.ListOfGuid[0];
                    int i = 0;

                    foreach (CommandPoco command in template.Commands)
                    {
                        if (command != null && command.BinaryCommand != null && commandResponse.ListOfGuid.Count > i)
                        {
                            Guid guid = commandResponse.ListOfGuid[i++];
                            var commandPoco = new CommandPoco
                            {
                                Guid = guid,
                                BinaryCommand = command.BinaryCommand,
                                CommandType = command.BinaryCommand.GetType().ToString(),
                                Task = taskPoco
                            };
                            // The command's WebGuid is set to the agent's guid, so later replies
                            // carrying that guid match this command.
                            commandPoco.BinaryCommand.WebGuid = guid;

                            taskPoco.Commands.Add(commandPoco);
                        }
                    }
                }

                // Saved even when no guid was supplied, which yields a task without commands.
                daoFactory.CreateDaoTask(transaction).SaveOrUpdate(taskPoco);
                _asyncEngine.RefreshTemplatesList();
            }

            return taskPoco;
        }

        public void PublishMonitorRuleResponseTask(Guid agentIdentifier, MonitorRule monitorRule)
        {
            // Opens a new transaction; the overload below begins it and closes its session.
            DaoTransaction transaction = daoFactory.CreateDaoTransaction();

            PublishMonitorRuleResponseTask(transaction, agentIdentifier, monitorRule);
        }

        /// <summary>
        /// Publishes a task corresponding to the monitoring rules response (creation/modification).
        /// </summary>
        /// <param name="transaction">The transaction to use for the persistence method.</param>
        /// <param name="agentIdentifier">The agent identifier.</param>
        /// <param name="monitorRule">The monitor rule</param>
        public void PublishMonitorRuleResponseTask(DaoTransaction transaction, Guid agentIdentifier, MonitorRule monitorRule)
        {
            Logger.GetLogger(this).Debug("Execute PublishMonitorRuleResponseTask");

            AgentPoco agent = null;
            Guid taskAssignedWebGuid = Guid.Empty;

            // An empty identifier or a null rule does nothing, and the transaction is not even
            // begun.
            if (agentIdentifier != Guid.Empty && monitorRule != null)
            {
                taskAssignedWebGuid = agentIdentifier;
                transaction.Begin();
                agent = daoFactory.CreateDaoAgent(transaction).Get(taskAssignedWebGuid);

                if (agent != null)
                {
                    var task = new TaskPoco { Remaining = 1 };
                    // Each rule command gets a fresh guid, also written into the command as its
                    // WebGuid so the agent's reply can be matched back.
                    foreach (var command in monitorRule.Task.Commands)
                    {
                        var commandPoco = new CommandPoco
                        {
                            Guid = Guid.NewGuid(),
                            BinaryCommand = command,
                            CommandType = command.GetType().ToString(),
                        };
                        commandPoco.BinaryCommand.WebGuid = commandPoco.Guid;
                        commandPoco.Task = task;
                        task.Commands.Add(commandPoco);
                    }
                    
                    // Named "Monitoring - <task name> - <machine>".
                    task.Name = "Monitoring - " + string.Format("{0} - {1}", monitorRule.Task.TaskName, agent.MachineName);

                    // Published as an internal task with publisher id 0, and the publisher is
                    // disposed before the commit.
                    using (var publisher = new Publisher(daoFactory, transaction) { PublisherType = PublisherType.Internal, PublisherId = 0 })
                    {
                        publisher.PublishTask(task, agent);
                    }

                    transaction.Commit();
                }

                // Also closes the session for an unknown agent, in which case nothing was
                // committed.
                transaction.CloseSession();
            }
        }

        /// <summary>
        /// Monitoring managements
        /// </summary>
        /// <param name="transaction">transaction to work with</param>
        /// <param name="agent">The agent contacting the server</param>
        /// <param name="model">The model polling rule</param>
        private void MonitoringManagement(DaoTransaction transaction, AgentPoco agent, MonitoringRuleModel model)
        {
            // Any action other than these three is ignored.
            switch (model.Actions)
            {
                case MonitoringRuleActions.GetRules:
                    ProcessGetRulesAction(transaction, agent, model);
                    break;
                case MonitoringRuleActions.AddRule:
                    ProcessAddRuleAction(transaction, agent, model);
                    break;
                case MonitoringRuleActions.RemoveRule:
                    ProcessRemoveRuleAction(transaction, agent, model);
                    break;
            }
        }

        private void ProcessRemoveRuleAction(DaoTransaction transaction, AgentPoco agent, MonitoringRuleModel monitoringRuleModel)
        {
            // parameters checking
            if (transaction == null)
            {
                throw new ArgumentNullException(nameof(transaction));
            }

            if (agent == null)
            {
                throw new ArgumentNullException(nameof(agent));
            }

            if (monitoringRuleModel == null)
            {
                throw new ArgumentNullException(nameof(monitoringRuleModel));
            }

            var assignedDao = daoFactory.CreateDaoMonitoringRuleAssigned(transaction, null);
            var ruleDao = daoFactory.CreateDaoMonitoringRule(transaction, null);

            // A RemoveRule reply without rules is logged and ignored.
            if (monitoringRuleModel.MonitorRules == null || monitoringRuleModel.MonitorRules.Count == 0)
            {
                _logger.Warn($"No monitoring rule guid in RemoveRule action for agent {agent.AgentIdentifier}");
                return;
            }

            // Only the first rule in the reply is used.
            MonitoringRulePoco monitoringRulePoco = ruleDao.Get(monitoringRuleModel.MonitorRules[0].Guid);

            if (monitoringRulePoco == null)
            {
                _logger.Warn($"Monitoring rule {monitoringRuleModel.MonitorRules[0].Guid} not found in database");
                return;
            }

            _logger.Debug($"Remove monitoring rule id:{monitoringRulePoco.Id} from agent id:{agent.AgentIdentifier}");

            MonitoringRuleAssignedPoco monitoringRuleAssignedPoco = assignedDao.GetAllAndRemoved(agent, monitoringRulePoco);
            if (monitoringRuleAssignedPoco != null)
            {
                // The assignment row is deleted rather than flagged.
                assignedDao.Delete(monitoringRuleAssignedPoco);
            }

            // Only local-alert rules are flagged removed when an agent drops them; other alert
            // types are left untouched.
            if (!monitoringRulePoco.Removed && monitoringRulePoco.TypeAlert == MonitorRuleTypeAlert.Local)
            {
                monitoringRulePoco.Removed = true;
                ruleDao.SaveOrUpdate(monitoringRulePoco);
            }
        }

        private void ProcessAddRuleAction(DaoTransaction transaction, AgentPoco agent, MonitoringRuleModel monitoringRuleModel)
        {
            // parameters checking
            if (transaction == null)
            {
                throw new ArgumentNullException(nameof(transaction));
            }

            if (agent == null)
            {
                throw new ArgumentNullException(nameof(agent));
            }

            if (monitoringRuleModel == null)
            {
                throw new ArgumentNullException(nameof(monitoringRuleModel));
            }

            var assignedDao = daoFactory.CreateDaoMonitoringRuleAssigned(transaction, null);
            var ruleDao = daoFactory.CreateDaoMonitoringRule(transaction, null);

            // An AddRule reply without rules is logged and ignored.
            if (monitoringRuleModel.MonitorRules == null || monitoringRuleModel.MonitorRules.Count == 0)
            {
                _logger.Warn($"No monitoring rule guid in AddRule action for agent {agent.AgentIdentifier}");
                return;
            }

            // As with RemoveRule, only the first rule in the reply is used.
            MonitoringRulePoco monitoringRulePoco = ruleDao.Get(monitoringRuleModel.MonitorRules[0].Guid);

            if (monitoringRulePoco == null)
            {
                _logger.Warn($"Monitoring rule {monitoringRuleModel.MonitorRules[0].Guid} not found in database");
                return;
            }

            _logger.Debug($"Add monitoring rule id:{monitoringRulePoco.Id} to agent id:{agent.AgentIdentifier}");

            // A missing assignment is created, and one flagged removed is revived. An active one
            // is left as it is, so repeated AddRule replies change nothing further.
            MonitoringRuleAssignedPoco monitoringRuleAssignedPoco = assignedDao.GetAllAndRemoved(agent, monitoringRulePoco);
            if (monitoringRuleAssignedPoco == null)
            {
                var newMonitoringRuleAssignedPoco = new MonitoringRuleAssignedPoco(agent, monitoringRulePoco);
                assignedDao.Save(newMonitoringRuleAssignedPoco);
            }
            else
            {
                if (monitoringRuleAssignedPoco.Removed)
                {
                    monitoringRuleAssignedPoco.Removed = false;
                    assignedDao.Update(monitoringRuleAssignedPoco);
                }
            }
        }

        private void ProcessGetRulesAction(DaoTransaction transaction, AgentPoco agent, MonitoringRuleModel monitoringRuleModel)
        {
            // parameters checking
            if (transaction == null)
            {
                throw new ArgumentNullException(nameof(transaction));
            }

            if (agent == null)
            {
                throw new ArgumentNullException(nameof(agent));
            }

            if (monitoringRuleModel == null)
            {
                throw new ArgumentNullException(nameof(monitoringRuleModel));
            }

            // Two passes follow: rules the agent reports are checked against the server, then the
            // agent's assignments are checked against the report.
            var assignedDao = daoFactory.CreateDaoMonitoringRuleAssigned(transaction, null);
            var ruleDao = daoFactory.CreateDaoMonitoringRule(transaction, null);

            // Creation / Modification
            if (monitoringRuleModel.MonitorRules != null)
            {
                foreach (var rule in monitoringRuleModel.MonitorRules)
                {
                    var rulePoco = ruleDao.Get(rule.Guid);
                    // A reported rule that the server does not know, whose Md5Hash differs, or
                    // that is not assigned to this agent gets a RemoveRule task sent to the agent.
                    // Example: the agent reports A and B; A matches by hash and is assigned, B is
                    // unknown, so only B is removed.
                    if (rulePoco == null || rulePoco.Md5Hash != rule.Md5Hash || assignedDao.GetAllFromAgent(agent).All(x => x.MonitoringRule != rulePoco))
                    {
                        PublishTaskRemoveRule(transaction, rule, agent);
                    }
                }
            }
            // Suppression
            foreach (MonitoringRuleAssignedPoco ruleAssignedPoco in assignedDao.GetAllFromAgent(agent))
            {
                // Each assignment the agent did not report is flagged removed. When the reply has
                // no list at all, every assignment of the agent is flagged.
                if (monitoringRuleModel.MonitorRules == null || monitoringRuleModel.MonitorRules.FirstOrDefault(m => m.Guid == ruleAssignedPoco.MonitoringRule.Guid) == null)
                {
                    ruleAssignedPoco.Removed = true;
                    assignedDao.SaveOrUpdate(ruleAssignedPoco);
                }
            }
        }

        private void PublishTaskRemoveRule(DaoTransaction transaction, MonitorRule rule, AgentPoco agent)
        {
            // Wraps the single rule in a hidden task holding one RemoveRule MonitoringRuleCommand,
            // whose WebGuid equals its command guid, and publishes it internally for this agent.
            IList<MonitorRule> list = new List<MonitorRule>();
            list.Add(rule);
            var command = new CommandPoco
            {
                BinaryCommand = new MonitoringRuleCommand { Model = new MonitoringRuleModel { Actions = MonitoringRuleActions.RemoveRule, MonitorRules = list } },
                CommandType = typeof(MonitoringRuleCommand).ToString(),
                Guid = Guid.NewGuid()
            };
            command.BinaryCommand.WebGuid = command.Guid;

            var task = new TaskPoco();
            task.Commands.Add(command);
            task.Hidden = true;

            using (var publisher = new Publisher(daoFactory, transaction) { PublisherType = PublisherType.Internal, PublisherId = 0 })
            {
                publisher.PublishTask(task, agent);
            }
        }

        /// <summary>
        /// Processes the agent::task/queue command
        /// Here we get a queue with several commands that were not sent to the agent in a previous pulse
        /// This method is responsible for sending and updating all these commands
        /// </summary>
        public virtual IList<CommandPoco> TaskQueueProcess(
            DaoTransaction transaction,
            AgentPoco agent,
            bool agentIsProcessingCommands,
            bool waitingUnenrollment = false,
            bool isManager = false)
        {
            IList<CommandPoco> commands = new List<CommandPoco>();
            Logger.GetLogger(this).Debug("Begin taskQueueProcess execution ");

            if (agent != null)
            {
                Logger.GetLogger(this).Debug("Agent {0} gets tasks queue", agent.AgentIdentifier);

                // Response rows drive the queue; each row ties one command to this agent.
                DaoCommandResponse daoCommandResponse = daoFactory.CreateDaoCommandResponse(transaction);

                // we get all commandResponse corresponding to the current agent and that aren’t taken (Taken=false)
                IList<CommandResponsePoco> commandResponses = !waitingUnenrollment
                    ? daoCommandResponse.GetAllFromAgentNotTaken(agent)
                    : daoCommandResponse.GetAllUnenrollmentCommand(agent);

                // Filled by UpdateAllCommandsResponses with the tasks of rows that went out, then
                // moved to InProgress by UpdateTasks.
                IList<TaskPoco> tasksToUpdate = new List<TaskPoco>();

                if (commandResponses != null && commandResponses.Count > 0)
                {
                    // RemoveNotNeededCommands filters the rows first. The rest are ordered by
                    // their task's scheduled date, with rows lacking a task or date first, then by
                    // id.
                    commandResponses = commandProcessEngine.RemoveNotNeededCommands(commandResponses);
                    commandResponses = commandResponses.OrderBy(x => x.TaskAssigned?.Task?.DateScheduled).ThenBy(x => x.Id).ToList();
                    commands = UpdateAllCommandsResponses(transaction, commandResponses, agent,
                        agentIsProcessingCommands, tasksToUpdate, isManager);
                }
                // A blocking command whose task has been closed no longer blocks the agent.
                if (agent.BlockingCommand?.Task?.State == TaskPoco.TaskResponseState.Closed)
                {
                    agent.BlockingCommand = null;
                }
                // Commits before UpdateTasks, which begins the same transaction object again.
                transaction.Commit();
                UpdateTasks(transaction, tasksToUpdate);
            }
            else
            {
                // A null agent yields an empty list.
                Logger.GetLogger(this).Error("No agent found !!");
            }

            Logger.GetLogger(this).Debug("End of the exectuion of taskQueueProcess");
            return commands;
        }

        /// <summary>
        /// Updates all commandResponses.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        /// <param name="commandResponses">The list of command responses LNQ ordered by Scheduling date and id</param>
        /// <param name="agent">The agent that we are checking.</param>
        /// <param name="agentIsProcessingCommands">if set to <c>true</c> if agent is processing commands.</param>
        /// <param name="tasksToUpdate">The tasks to update.</param>
        /// <param name="isManager">agent is a manager type</param>
        /// <returns>List of commands to exectute agent-wise</returns>
        public IList<CommandPoco> UpdateAllCommandsResponses(
            DaoTransaction transaction,
            IList<CommandResponsePoco> commandResponses,
            AgentPoco agent,
            bool agentIsProcessingCommands,
            IList<TaskPoco> tasksToUpdate,
            bool isManager = false)
        {
            if (agent == null)
            {
                throw new ArgumentNullException(nameof(agent));
            }

            // Check if list is null
            if (commandResponses == null)
            {
                // Returns an empty list rather than null, so callers can iterate the result
                // directly.
                Logger.GetLogger(this).Error("commandResponses list object is null !!");
                // the command is not added to the list, no further actions expected
                // method contract does not return null - must return empty List
                return new List<CommandPoco>();
            }

            Logger.GetLogger(this).Debug("Begin UpdateAllCommandsResponses process");
            // Once set it stays set for the rest of the loop.
            bool responsesToProcess = false;

            // The blocking reply found in this pass; later rows are tied to it.
            CommandResponsePoco blockingResponse = null;
            IList<CommandPoco> commands = new List<CommandPoco>();
            // Loop in the list of commandResponses
            foreach (CommandResponsePoco commandResponse in commandResponses)
            {
                if (commandResponse == null)
                {
                    Logger.GetLogger(this).Error("One CommandResponse object is null !!");
                    continue;
                }

                // Link the command response to the current blocking response
                if (blockingResponse != null
                    && commandResponse.Count <= 1)
                {
                    // Once a blocking command has gone out in this pass, later rows whose Count is
                    // at most 1 are tied to it and are held back until it reaches a final state.
                    commandResponse.BlockingResponse = blockingResponse;
                }

                // A blocked agent receives only its blocking command again or commands
                // implementing IPriorityCommand; every other row waits for a later pulse.
                if (agent.BlockingCommand == null
                    || agent.BlockingCommand == commandResponse.Command
                    || commandResponse.Command?.BinaryCommand is IPriorityCommand)   // Add priority commands even are blocking
                {
                    // A row whose Count exceeds 4 (for example 5) is given up. It is closed as
                    // Error when the agent has WriteFilterState set, otherwise as ServerError, and
                    // gets a fixed result code, then its task assignment is updated.
                    if (commandResponse.Count > 4)
                    {
                        commandResponse.Taken = true;
                        commandResponse.ResponseState = agent.WriteFilterState
                            ? ResponseState.Error
                            : ResponseState.ServerError;
                        commandResponse.BlockingResponse = null;
                        commandResponse.DateStop = DateTime.Now;
                        commandResponse.Persisted = true;
                        commandResponse.Result = new CommandResponseResult(0x01001001);
                        UpdateTaskAssigned(transaction, commandResponse);
                    }
                    else
                    {
                        // Commands go out only when the agent reports that it is idle, except
                        // priority commands.
                        if (!agentIsProcessingCommands ||
                             commandResponse.Command?.BinaryCommand is IPriorityCommand) // Don't care of processing state if priority command
                        {
                            // A duplicate is prepared; UpdateCommandState then decides whether it
                            // goes out, and a null result means it does not.
                            CommandPoco command = commandProcessEngine.DuplicateCommand(commandResponse.Command);
                            if (command != null)
                            {
                                // Rows tied to a blocking reply that is still in progress are held
                                // back.
                                if (commandResponse.BlockingResponse == null || commandResponse.BlockingResponse.ResponseState.IsFinalState())
                                {
                                    command = commandProcessEngine.UpdateCommandState(
                                        commandResponse,
                                        command,
                                        agent,
                                        blockingResponse,
                                        isManager);
                                    if (command != null)
                                    {
                                        Logger.GetLogger(this).Debug(
                                            "Add command {0} id {1} to be played by the agent {2}",
                                            command.BinaryCommand,
                                            command.Id,
                                            agent.IpAddress);
                                        commands.Add(command);

                                        responsesToProcess = true;
                                    }
                                }

                                // If blocking command, need to  to wait the
                                // new response to send other commands
                                if (command?.BinaryCommand is IBlockingCommand blockingCommand && blockingCommand.IsBlocking())
                                {
                                    // The agent stays blocked by this command for the rest of this
                                    // pass and on later pulses. The block is released by any reply
                                    // to the command (ProcessCommandResponse), a successful queue
                                    // flush, or the closing of its task (TaskQueueProcess).
                                    blockingResponse = commandResponse;
                                    agent.BlockingCommand = commandResponse.Command;
                                }
                            }
                        }
                    }

                    // Once any command has gone out in this pass, this row and every later
                    // unblocked row are saved, and their tasks are queued for UpdateTasks.
                    if (responsesToProcess)
                    {
                        DaoCommandResponse daoCommandResponse = daoFactory.CreateDaoCommandResponse(transaction);

                        if (commandResponse.TaskAssigned != null && daoCommandResponse != null)
                        {
                            // A task can be queued more than once; UpdateTasks leaves a task that
                            // is already InProgress unchanged.
                            tasksToUpdate.Add(commandResponse.TaskAssigned.Task);
                            daoCommandResponse.SaveOrUpdate(commandResponse);
                        }
                        else
                        {
                            if (commandResponse.TaskAssigned == null) { Logger.GetLogger(this).Error("commandResponse.TaskAssigned is null !!"); }
                            if (daoCommandResponse == null) { Logger.GetLogger(this).Error("daoCommandResponse is null !!"); }
                        }
                    }
                }
                else
                {
                    // Blocked rows are only logged and stay queued.
                    Logger.GetLogger(this).Debug("is commandResponse.Command null ? : {0}", commandResponse.Command == null);
                }
            }
            Logger.GetLogger(this).Debug("End UpdateAllCommandsResponses process");
            return commands;
        }

        /// <summary>
        /// Updates the task assigned.
        /// </summary>
        /// <param name="transaction">The transaction DAO.</param>
        /// <param name="commandResponse">The command response.</param>
        /// <returns>true if task is ended</returns>
        public virtual bool UpdateTaskAssigned(DaoTransaction transaction, CommandResponsePoco commandResponse)
        {
            if (transaction == null)
            {
                throw new ArgumentNullException(nameof(transaction));
            }

            if (commandResponse == null)
            {
                throw new ArgumentNullException(nameof(commandResponse));
            }

            // A row without an assignment reports the task as not ended.
            if (commandResponse.TaskAssigned == null)
            {
                return false;
            }

            Logger.GetLogger(this).Debug("Begin UpdateTaskAssigned process");

            // Begins only if needed, because callers may already hold an active transaction.
            if (!transaction.IsActive)
            {
                transaction.Begin();
            }

            //ugly but works
            TaskAssignedPoco taskAssigned = commandResponse.TaskAssigned;
            // The assignment's error flag first reflects this row: ServerError, Error, the raw
            // value -1 or Updated.
            taskAssigned.Error =
                commandResponse.ResponseState == ResponseState.ServerError ||
                commandResponse.ResponseState == ResponseState.Error || (int)commandResponse.ResponseState == -1 ||
                commandResponse.ResponseState == ResponseState.Updated;

            DaoCommandResponse daoCommandResponse = daoFactory.CreateDaoCommandResponse(transaction);

            // Every row of the same assignment is read, so the state is recomputed from scratch
            // rather than adjusted by this one row.
            IList<CommandResponsePoco> commandResponses =
                daoCommandResponse.GetAllFromAgentAndTask(commandResponse.TaskAssigned);

            // Calcul tasks state ( errors, scheduled or in progress )
            if (commandResponse.Command?.Task?.Commands != null)
            {
                // Compared against the task's command count. Example: 3 commands with rows Ok,
                // Error and Waiting give 2 ended, so Running stays true and Error is true; Waiting
                // is false because not all 3 are None or Scheduled.
                taskAssigned.Running = !CheckTaskEnded(commandResponses, commandResponse.Command.Task.Commands.Count);
                taskAssigned.Error |= CheckTaskError(commandResponses);
                taskAssigned.Waiting = CheckTaskWaiting(commandResponses, commandResponse.Command.Task.Commands.Count);
            }

            // Committed before CheckUpdateTask, which may begin the transaction again in
            // UpdateTask.
            transaction.Commit();

            CheckUpdateTask(transaction, taskAssigned, daoCommandResponse);
            // True when every command of the task has ended for this agent.
            return !taskAssigned.Running;
        }

        // Update TaskPoco object
        private void CheckUpdateTask(
            DaoTransaction transaction,
            TaskAssignedPoco taskAssigned,
            DaoCommandResponse daoCommandResponse)
        {
            bool shouldUpdateTask = false;

            // Keeps a per-task count of outstanding rows in AgentTaskResponseEngine. The first
            // call for a task counts from the database: zero updates the task at once, otherwise
            // the count is stored. Later calls decrement it and update the task when it reaches
            // zero, then drop the counter. Example: 3 stored, and the third later call reaches 0.
            if (!AgentTaskResponseEngine.GetContains(taskAssigned.Task.Id))
            {
                int remaining = daoCommandResponse.CountRemainingForTask(taskAssigned.Task);

                if (remaining == 0)
                {
                    shouldUpdateTask = true;
                }
                else
                {
                    AgentTaskResponseEngine.AddTaskResponseRemaining(taskAssigned.Task.Id,
                        remaining);
                }
            }
            else
            {
                AgentTaskResponseEngine.DecrementTaskResponse(taskAssigned.Task.Id);

                int remaining = AgentTaskResponseEngine.GetTaskResponseRemaining(taskAssigned.Task.Id);

                if (remaining <= 0)
                {
                    shouldUpdateTask = true;

                    AgentTaskResponseEngine.RemoveTaskResponseRemaining(taskAssigned.Task.Id);
                }
            }

            if (!shouldUpdateTask)
            {
                // Even when no count has reached zero, an errored assignment updates the task,
                // unless the task is Draft or Paused.
                shouldUpdateTask = taskAssigned.Task.State != TaskPoco.TaskResponseState.Draft &&
                                   taskAssigned.Task.State != TaskPoco.TaskResponseState.Paused &&
                                   taskAssigned.Error;
            }

            if (shouldUpdateTask)
            {
                UpdateTask(transaction, taskAssigned, taskAssigned.Task);
            }

            try
            {
                // Publishes an agent sync message over MQTT after each row. An unparsable
                // DeviceAgentVersion passes a null version, and an unavailable MQTT engine is
                // ignored.
                MqttEngine mqttEngine = MqttEngine.GetInstance();
                AgentPoco agent = taskAssigned.Agent;
                Version.TryParse(agent.DeviceAgentVersion, out Version agentVersion);
                mqttEngine.PublishAgentSync(agentVersion, agent.AgentIdentifier, agent.GeneratedHash);
            }
            catch (MqttNotAvailableException)
            {
                // MQTT is not available, the agent gets its tasks at the next pulse
            }
        }

        private static bool CheckTaskWaiting(IList<CommandResponsePoco> commandResponses, int commands)
        {
            // True only when every command of the task is None or Scheduled; for example, 2
            // commands with None and Scheduled rows.
            return commands == commandResponses.Count(x =>
                       x.ResponseState == ResponseState.None || x.ResponseState == ResponseState.Scheduled);
        }

        private static bool CheckTaskError(IList<CommandResponsePoco> commandResponses)
        {
            // True as soon as any row is Error or ServerError; Updated and -1 are not counted
            // here.
            return commandResponses.Any(x =>
                x.ResponseState == ResponseState.Error || x.ResponseState == ResponseState.ServerError);
        }

        private static bool CheckTaskEnded(IList<CommandResponsePoco> commandResponses, int commands)
        {
            // The five states counted as ended are the same five that stamp DateStop.
            return commands == commandResponses.Count(x =>
                       x.ResponseState == ResponseState.Ok ||
                       x.ResponseState == ResponseState.ServerError ||
                       x.ResponseState == ResponseState.Warning ||
                       x.ResponseState == ResponseState.Error ||
                       x.ResponseState == ResponseState.Updated);
        }

        /// <summary>
        /// Updates the task given in parameter.
        /// </summary>
        /// <param name="transaction">A DaoTransaction.</param>
        /// <param name="taskAssigned">The task assigned.</param>
        /// <param name="task">The task to update.</param>
        /// <param name="reloadTask">By default is false, set to true if the tasks needs to be reloaded</param>
        /// <returns></returns>
        public virtual bool UpdateTask(DaoTransaction transaction, TaskAssignedPoco taskAssigned, TaskPoco task, bool reloadTask = false)
        {
            Logger.GetLogger(this).Debug("Begin UpdateTask process");
            bool isCommitted = true;
            // Does nothing but log when an argument or task.AssignedAgents is null, and still
            // returns true.
            if (transaction != null && taskAssigned != null && task != null && task.AssignedAgents != null)
            {
                transaction.Begin();

                // Update an existing task tasks
                if (reloadTask)
                {
                    // The reload is used on a retry after a version conflict, to work on fresh
                    // data.
                    task = daoFactory.CreateDaoTask(transaction).Get(task.Id);
                }

                // Check if all tasks are no more running
                if (!taskAssigned.Running)
                {
                    // DateEnd is set only when this assignment has stopped and no assigned agent
                    // is still running or waiting.
                    if (!task.AssignedAgents.Any(a => a.Running || a.Waiting))
                    {
                        // all tasks are ended : save the task execution date
                        task.DateEnd = DateTime.UtcNow;
                    }
                }

                UpdateTaskState(task, transaction, taskAssigned);

                try
                {
                    // A VersionException (an optimistic-concurrency conflict) begins the
                    // transaction again, loads the entities and retries with the task reloaded, as
                    // often as the conflict repeats.
                    transaction.Commit();
                }
                catch (VersionException)
                {
                    transaction.Begin();
                    NHibernateUtil.Initialize(taskAssigned);
                    NHibernateUtil.Initialize(task);
                    NHibernateUtil.Initialize(task.AssignedAgents);
                    isCommitted = UpdateTask(transaction, taskAssigned, task, true);
                }
            }
            else
            {
                Logger.GetLogger(this).Error("taskAssigned  is null : {0} - task is null : {1}", taskAssigned == null, task == null);

                if (task != null)
                {
                    Logger.GetLogger(this).Error("task.AssignedAgents  is null : {0}", task.AssignedAgents == null);
                }
            }

            Logger.GetLogger(this).Debug("End UpdateTask process");

            return isCommitted;
        }

        /// <summary>
        /// Updates the state of the task.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        /// <param name="taskAssigned"></param>
        /// <param name="task">The task.</param>
        /// <param name="forceFromStopped"></param>
        public void UpdateTaskState(TaskPoco task, DaoTransaction transaction, TaskAssignedPoco taskAssigned, bool forceFromStopped = false)
        {
            Logger.GetLogger(this).Debug("begin UpdateTaskState process");

            if (task != null)
            {
                // A Stopped task counts as aborted and is skipped unless forceFromStopped is set.
                bool isAborted = task.State == TaskPoco.TaskResponseState.Stopped;
                bool forceFromAbortedTask = isAborted && forceFromStopped;

                // Proceeds for tasks that are neither Closed nor Stopped, or for Stopped tasks
                // when forceFromStopped is set; && binds tighter than ||.
                if (task.State != TaskPoco.TaskResponseState.Closed && !isAborted || forceFromAbortedTask)
                {
                    // A task whose scheduled date is still in the future is only marked Scheduled.
                    if (task.DateScheduled > DateTime.UtcNow)
                    {
                        // The task is still scheduled
                        task.State = TaskPoco.TaskResponseState.Scheduled;
                    }
                    else
                    {
                        // Commit flush mode stops NHibernate from auto-flushing pending changes
                        // before the state query runs; Auto is restored immediately afterwards.
                        transaction.Session.FlushMode = FlushMode.Commit;
                        DaoCommandResponse.CommandResponseStates states = daoFactory.CreateDaoCommandResponse(transaction).GetCommandResponseStates(task);
                        transaction.Session.FlushMode = FlushMode.Auto;

                        // Update state here if task is aborted from UI
                        if (forceFromAbortedTask)
                        {
                            // A forced update of an aborted task fires a TaskAborted trigger
                            // before the state is recomputed.
                            Publisher.CreateAndPerformTaskDataTrigger(task, null,
                                transaction,
                                TriggerType.TaskAborted,
                                false, PublisherType.Monitoring, 0);
                        }

                        if (states != null)
                        {
                            // The overload taking the gathered states sets the final task state.
                            UpdateTaskState(transaction, task, states, taskAssigned);
                        }
                    }
                }
            }

            Logger.GetLogger(this).Debug("End UpdateTaskState process");
        }

        /// <summary>
        /// Update tasks.
        /// </summary>
        public void UpdateTasks(DaoTransaction transaction, IList<TaskPoco> tasks, bool forceReload = false)
        {
            Logger.GetLogger(this).Debug("Begin UpdateTasks process");

            // Records whether a visible task changed, to decide on the web refresh below.
            var hasTasksNonHidden = false;

            try
            {
                transaction.Begin();

                DaoTask daoTask = daoFactory.CreateDaoTask(transaction);

                // Scheduled or Ready tasks become InProgress once one of their commands has gone
                // out; other states are left as they are.
                for (var i = 0; i < tasks.Count; i++)
                {
                    TaskPoco task = tasks[i];

                    if (task != null)
                    {
                        if (forceReload)
                        {
                            // On a retry, each task is read again from the database.
                            task = daoTask.Get(task.Id);
                        }

                        if (task.State == TaskPoco.TaskResponseState.Scheduled || task.State == TaskPoco.TaskResponseState.Ready)
                        {
                            // The task is started
                            task.State = TaskPoco.TaskResponseState.InProgress;

                            hasTasksNonHidden |= !task.Hidden;
                        }

                        // The reloaded instance replaces the entry in the caller's list.
                        tasks[i] = task;
                    }
                    else
                    {
                        Logger.GetLogger(this).Error("One task is null");
                    }
                }

                transaction.Commit();

                Logger.GetLogger(this).Debug("End UpdateTasks process");
            }
            catch (VersionException)
            {
                // On a version conflict, the session is closed and the whole list is retried with
                // every task reloaded.
                transaction.CloseSession();
                UpdateTasks(transaction, tasks, true);
            }
            finally
            {
                // Publish event for the web app
                if (hasTasksNonHidden && !forceReload)
                {
                    // Refreshes once, from the outermost call: the retry passes forceReload, so
                    // its own finally skips the refresh. Hidden tasks never trigger one.
                    _asyncEngine.RefreshTasksList(TaskType.Agents);
                }
            }
        }
        #endregion

        /// <summary>
        /// This function is designed to be execute in a thread.
        /// Checks for Android command with the same transaction, and send all check.
        /// </summary>
        /// <param name="agentIdentifier">Android agent id</param>
        public void ProcessAndroidDeviceCommands(Guid agentIdentifier)
        {
            // One transaction for the whole pass; ProcessAndroidCommandResponse commits and closes
            // it after each reply, and the finally block commits and closes it again.
            var transaction = daoFactory.CreateDaoTransaction();
            transaction.Begin();
            try
            {
                var agent = daoFactory.CreateDaoAgent(transaction).Get(agentIdentifier);
                var daoCommand = daoFactory.CreateDaoCommand(transaction);

                // Runs the normal queue logic as for an idle agent (agentIsProcessingCommands
                // false). Only the command guids are kept, and each command is read again below.
                var cacheCommandGuids = TaskQueueProcess(transaction, agent, false)
                    .Select(x => x.Guid).ToList();

                // A single Android engine instance serves every command in this pass.
                var androidEngine = GlobalCommon.Instance.GetEngine<AndroidEngine>();

                foreach (var commandGuid in cacheCommandGuids)
                {
                    // Each command is acknowledged before it runs. A failed acknowledgement ends
                    // the loop, leaving the remaining commands unprocessed by this call.
                    if (!commandProcessEngine.ProcessAckCommands(transaction, agent.AgentIdentifier,
                        new[] {commandGuid}))
                    {
                        return;
                    }

                    CommandPoco cachedCommand = daoCommand.Get(commandGuid);

                    CommandResponse response;

                    // Only IAndroidCommand payloads reach the Android engine.
                    if (cachedCommand.BinaryCommand is IAndroidCommand<IAndroidModel> androidCommand)
                    {
                        var task = cachedCommand.Task;
                        var startDate = task.DateScheduled;
                        var endDate = task.DateStop;
                        // A stop date that is not DateTime.MaxValue and not before the scheduled
                        // start gives the command a duration; for example, 10:00 to 10:30 gives 30
                        // minutes.
                        if (endDate != DateTime.MaxValue
                            && endDate >= startDate)
                        {
                            androidCommand.Model.Duration = endDate - startDate;
                        }

                        try
                        {
                            response =
                                androidEngine.ProcessCommand(transaction, agent, androidCommand);
                        }
                        catch (Exception e)
                        {
                            // An exception from the Android engine becomes an error reply carrying
                            // the exception message, so the command still gets a result.
                            response = new CommandResponse
                            {
                                WebGuid = commandGuid,
                                Date = DateTime.Now,
                                ResponseValue = new ModelError
                                {
                                    MessageNumber = 0x60000002,
                                    MessageParams = new[] {e.Message}
                                }
                            };
                        }
                    }
                    else // Default error if not good command type
                    {
                        // A command of any other type gets an error reply with its own message
                        // number.
                        response = new CommandResponse
                        {
                            WebGuid = commandGuid,
                            Date = DateTime.Now,
                            ResponseValue = new ModelError {MessageNumber = 0x60000001}
                        };
                    }

                    if (response != null)
                    {
                        // Recorded through the same path as agent replies, which commits and
                        // closes the shared transaction each time.
                        ProcessAndroidCommandResponse(transaction, agent, response);
                    }
                }
            }
            finally
            {
                // Commit and close run on every exit, including the early return after a failed
                // acknowledgement.
                transaction.Commit();
                transaction.CloseSession();
            }
        }
    }
}
