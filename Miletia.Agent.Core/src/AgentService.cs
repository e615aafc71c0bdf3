using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using MQTTnet;
using MQTTnet.Client;
using Newtonsoft.Json;
using Miletia.Adapter.Common;
using Miletia.Agent.Core.Http;
using Miletia.Agent.Core.PulseEngine;
using Miletia.Agent.Core.PulseEngines;
using Miletia.Agent.Core.Utils;
using Miletia.Common;
using Miletia.Common.Actions;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Api;
using Miletia.Common.Command;
using Miletia.Common.Commands.ApplicationConfiguration;
using Miletia.Common.Commands.Common;
using Miletia.Common.Commands.DeviceConfiguration;
using Miletia.Common.Commands.GeneralConfiguration;
using Miletia.Common.Commands.Inventory;
using Miletia.Common.Commands.Monitor;
using Miletia.Common.Commands.ProfilManagement;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Monitoring;
using Miletia.Common.P2P;
using Miletia.Common.Plugin;
using Miletia.Common.Utils;
using Miletia.Dao.Utils;
using Miletia.Engine.Pulse;
using Miletia.PatchManagement;
using Task = Miletia.Common.Command.Task;

namespace Miletia.Agent.Core
{
    /// <summary>
    /// The agent: says hello to the manager, polls its task queue, runs each command through the
    /// adapter named by the command's AdapterGuid and sends the responses back.
    /// </summary>
    public class AgentService : IAgentService, IAgentCorePulseService, IAgentPulseService
    {
        #region Fields

        private static readonly object InstanceLock = new object();
        private static AgentService instance;

        private readonly ILogger logger;
        private readonly IDictionary<Guid, IAdapter> adapters = new Dictionary<Guid, IAdapter>();
        private readonly object tasksLock = new object();
        private AgentConfiguration configuration;
        private AgentCorePulseEngine pulseEngine;
        private Miletia.Common.PulseEngine.AgentPulseEngine agentPulseEngine;
        private IMqttClient mqttClient;
        private string mqttRootTopic;
        private int commandInQueue;
        private EnlistmentListener enlistmentListener;

        #endregion

        #region Statics

        /// <summary>The running agent, null once cleared.</summary>
        public static AgentService Instance => instance;

        /// <summary>True until the agent has fully stopped.</summary>
        public static bool IsRunning => instance != null && instance.Status != AgentStatus.Stopped;

        public static IAgentService CreateInstance(AgentConfiguration agentConfiguration)
        {
            var service = new AgentService { configuration = agentConfiguration };
            service.Init();
            return service;
        }

        public static IAgentService GetAgentService()
        {
            lock (InstanceLock)
            {
                return instance ?? new AgentService();
            }
        }

        public static void ClearInstance()
        {
            lock (InstanceLock)
            {
                instance = null;
            }
            ResponseEngine.ClearInstance();
            // The factory keeps adapters built for the cleared agent.
            AdapterFactory.GetInstance().DisposeFactory();
        }

        #endregion

        protected AgentService()
        {
            logger = Logger.GetLogger(this);
            Status = AgentStatus.Stopped;
            Manager = new Miletia.Common.Agent.Manager();
            lock (InstanceLock)
            {
                instance = this;
            }
        }

        #region Adapters (set by the platform agents)

        public IAdapterCommon AdapterCommon { get; set; }
        public IAdapterApplicationConfiguration AdapterApplicationConfiguration { set => Register(new LaunchCmdCommand().AdapterGuid, value); }
        public IAdapterDeviceConfiguration AdapterDeviceConfiguration { set => Register(new ConfigurationHostnameCommand().AdapterGuid, value); }
        public IAdapterGeneralConfiguration AdapterGeneralConfiguration { set => Register(new PowerManagementCommand().AdapterGuid, value); }
        public IAdapterInventory AdapterInventory { set => Register(new DiskDriveInformationsCommand().AdapterGuid, value); }
        public IAdapterMonitor AdapterMonitor { set => Register(new MonitorCpuCommand().AdapterGuid, value); }
        public IAdapterProfilManagement AdapterProfilManagement { set => Register(new ExportInventoryCommand().AdapterGuid, value); }

        private void Register(Guid adapterGuid, IAdapter adapter)
        {
            if (adapter != null && !adapters.ContainsKey(adapterGuid))
            {
                adapters.Add(adapterGuid, adapter);
            }
        }

        #endregion

        #region Properties

        public AgentConfiguration AgentConfiguration => configuration;
        IAgentConfiguration IPluginContext.AgentConfiguration => configuration;
        IAgentConfiguration IAgentCorePulseService.AgentConfiguration => configuration;

        public AgentInfo AgentInfo { get; private set; }
        public Guid AgentIdentifier => AgentInfo?.AgentIdentifier ?? Guid.Empty;
        public Miletia.Common.Agent.Manager Manager { get; private set; }
        public AgentStatus Status { get; private set; }
        public bool IsHelloSucceeded { get; private set; }
        public bool IsOnLongPulse => false;
        public bool CanReboot { get; set; } = true;
        /// <summary>
        /// Set where the patch-management supervisor (Miletia.PatchManagement) is initialised, the Windows service: only
        /// there does the agent take the manager's patch-management actions.
        /// </summary>
        public bool PatchManagementStarted { get; set; }
        public bool WaitingUnenrollment { get; private set; }
        public int CommandInQueue => commandInQueue;
        public string ApiKey { get; private set; }
        public string JwtSecret { get; set; }
        public string EnabledWriteFilter => AgentInfo?.WriteFilterType;
        public IPulseEngine AgentPulseEngine => agentPulseEngine;
        public IAdapterTransfer AdapterTransfer => AdapterCommon as IAdapterTransfer;
        IAgentCorePulseEngine IAgentCorePulseService.PulseEngine => pulseEngine;
        IAgentPulseEngine IAgentPulseService.PulseEngine => pulseEngine as IAgentPulseEngine;

        // Network facts, filled by NetworkUtils.SetAddress
        public string Address { get; set; }
        public string MacAddress { get; set; }
        public string AddressHost { get; set; }
        public string AddressMask { get; set; }
        public string AddressSubNet { get; set; }

        public event ApiKeyChangedHandler ApiKeyChanged;
        public event ApiKeyInitializedHandler ApiKeyInitialized;
        public event MqttConnectedHandler MqttConnected;

        #endregion

        #region Start / stop

        /// <summary>
        /// Loads the configuration (unless given), the adapters and the agent facts.
        /// </summary>
        public void Init()
        {
            if (configuration == null)
            {
                configuration = AgentConfiguration.LoadConfiguration();
            }

            var managerUrl = configuration.ManagerHandlerURL;
            NetworkUtils.SetAddress(this, managerUrl?.Host);
            AgentInfo = new AgentInfo
            {
                MachineName = Environment.MachineName,
                AgentStartDate = DateTime.Now,
                DeviceAgentVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                PlatformVersion = Environment.OSVersion.VersionString,
                OperatingSystemType = AgentUtils.GetOperatingSystemType(),
                DotNetFrameworkVersion = Environment.Version.ToString(),
                ProductName = OemConfiguration.ProductName,
                SynchronisationEnabled = configuration.SynchronisationEnabled,
                InventoryEnabled = configuration.InventoryEnabled,
                CustomTags = configuration.CustomTags,
                Configuration = configuration,
                IpAddress = Address,
                MacAddress = MacAddress,
                NetworkAddress = AddressSubNet,
                AgentIdentifier = configuration.RemoteID
            };

            RefreshManagerCommunication();

            if (AdapterCommon == null)
            {
                AdapterCommon = AdapterFactory.GetInstance().GetAdapterCommon(this);
            }
            Register(typeof(IAdapterCommon).GUID, AdapterCommon);
            foreach (var loaded in AdapterFactory.GetInstance().GetLoadedAdapters(this))
            {
                Register(loaded.Key, loaded.Value);
            }
            if (AdapterCommon is Adapters.AdapterCommonBase)
            {
                // The platform common adapters generate the identity themselves.
                Register(new GenerateIdentityCommand().AdapterGuid, AdapterCommon);
            }
            logger.Info("{0} adapters loaded", adapters.Count);
            foreach (var listener in adapters.Values.OfType<IAdapterListener>().Distinct())
            {
                TryRun("listeners of " + listener.GetType().Name, listener.StartListeners);
            }
        }

        public void StartAgentService()
        {
            logger.Info("Start agent service");
            Status = AgentStatus.Starting;
            if (AgentInfo == null)
            {
                Init();
            }
            Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory(), "ResponsesNotSended"));

            TryRun("redirection server", () => LocalServer.GetInstance(this).StartRedirectionServer());
            TryRun("connection launcher IPC server", Connection.ConnectionProvider.StartIpcServer);
            TryRun("notification remoting server", () => Notification.NotificationProvider.StartRemotingServer(AgentInfo, configuration));
            Connection.ConnectionProvider.OnReceiveConnectionInfo += StartConnection;
            if (configuration.EnlistmentEnabled)
            {
                TryRun("enlistment listener", () => enlistmentListener = new EnlistmentListener(this, configuration.EnlistmentPort));
            }

            agentPulseEngine = new Miletia.Common.PulseEngine.AgentPulseEngine();
            agentPulseEngine.Start();

            pulseEngine = new AgentCorePulseFactory().GetPulseEngine(this);
            Status = AgentStatus.Started;
            pulseEngine.Start();
        }

        public void StopAgentService(AgentStopReason reason)
        {
            logger.Info("Stop agent service: {0}", reason);
            Status = AgentStatus.Stopping;
            try
            {
                pulseEngine?.Stop();
                pulseEngine?.Dispose();
                agentPulseEngine?.Stop();
                TryRun("redirection server stop", () =>
                {
                    var localServer = LocalServer.GetInstance(this);
                    localServer.StopRedirectionServer();
                    localServer.Dispose();
                });
                TryRun("connection launcher IPC server stop", Connection.ConnectionProvider.StopIpcServer);
                TryRun("notification remoting server stop", Notification.NotificationProvider.StopRemotingServer);
                Connection.ConnectionProvider.OnReceiveConnectionInfo -= StartConnection;
                enlistmentListener?.Dispose();
                if (IsHelloSucceeded)
                {
                    Manager.ManagerCommunication.Goodbye(reason);
                }
                mqttClient?.DisconnectAsync().Wait(TimeSpan.FromSeconds(5));
                P2PEngine.Instance?.Stop();
            }
            finally
            {
                IsHelloSucceeded = false;
                Status = AgentStatus.Stopped;
            }
        }

        private void TryRun(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                logger.Warn("Unable to run " + what, ex);
            }
        }

        #endregion

        #region Manager conversation

        public void RefreshManagerCommunication()
        {
            Manager.ManagerCommunication = new HttpCommunication(this);
        }

        public bool RefreshServer()
        {
            return RefreshServer(false);
        }

        /// <summary>
        /// The identity from the host name, the network cards and the machine id (/etc/machine-id).
        /// </summary>
        private AgentIdentity RuntimeIdentity()
        {
            var machineId = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : null;
            return new AgentIdentity(2)
            {
                AgentIdentifier = configuration.RemoteID,
                Hostname = Environment.MachineName,
                SecurityIdentifier = Guid.TryParse(machineId, out var securityIdentifier) ? securityIdentifier : Guid.Empty,
                NetworkCards = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .Where(x => x.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                    .Select(x => new NetworkCard { Name = x.Name, MacAddress = x.GetPhysicalAddress().ToString(), AdapterType = NetworkCard.Type.Hardware })
                    .ToArray(),
                AgentVersion = GetType().Assembly.GetName().Version
            };
        }

        /// <summary>
        /// Says hello with the agent facts and identity, then applies what the manager answers.
        /// </summary>
        public bool RefreshServer(bool doInventory = false)
        {
            AgentInfo.HelloDate = DateTime.Now;
            // The device's networks, which the manager keeps for it (none without an inventory adapter).
            AgentInfo.Networks = ExecuteCommand(new NetworksInformationLightCommand()).ResponseValue as NetworksBaseModel;
            try
            {
                AgentInfo.AgentIdentity = AdapterCommon.GenerateIdentity(configuration);
            }
            catch (Exception ex)
            {
                // No identity adapter on this platform (the Windows one reads WMI): the identity is
                // made of what the runtime gives, so the manager can still find the agent.
                logger.Warn("Unable to generate the agent identity: " + ex.Message);
                AgentInfo.AgentIdentity = RuntimeIdentity();
            }
            var hello = Manager.ManagerCommunication.Hello(AgentInfo) as HelloResult;
            var managerUrl = configuration.ManagerHandlerURL;
            if (hello != null && hello.ForceAddAgent && EnlistAgent(managerUrl.Host, managerUrl.Port))
            {
                // A manager that does not know the agent asks it to enrol (addagent) first.
                hello = Manager.ManagerCommunication.Hello(AgentInfo) as HelloResult;
            }
            IsHelloSucceeded = hello != null && hello.AgentIdentifier != Guid.Empty;
            if (!IsHelloSucceeded)
            {
                logger.Warn("Hello to the manager failed");
                return false;
            }

            AgentInfo.AgentIdentifier = hello.AgentIdentifier;
            if (hello.PulseFrequency > 0 && hello.PulseFrequency != configuration.PulseDelay)
            {
                configuration.UpdateConfiguration(AgentConfigurationKey.PulseDelay, Math.Max(hello.PulseFrequency, 30));
                pulseEngine?.UpdatePulseFrequency();
            }
            JwtSecret = hello.JwtSecret;
            ApplyP2PConfig(hello.P2PConfig);
            if (!string.IsNullOrEmpty(hello.ApiKey) && hello.ApiKey != ApiKey)
            {
                var first = string.IsNullOrEmpty(ApiKey);
                ApiKey = hello.ApiKey;
                (first ? (Action)(() => ApiKeyInitialized?.Invoke()) : () => ApiKeyChanged?.Invoke())();
            }
            if (!string.IsNullOrEmpty(hello.MqttAuthority))
            {
                // The manager id is "{product}/{broker user}", the root of the manager's topics (Miletia.ManagerMqtt's MqttIdentityResolver).
                mqttRootTopic = string.Format("managers/{0}/devices/{1}", hello.MqttManagerId, AgentIdentifier);
                ConnectMqtt(hello.MqttAuthority, hello.MqttCredentials);
            }
            if (doInventory && configuration.InventoryEnabled)
            {
                ThreadPool.QueueUserWorkItem(_ => SendCommandResponse(ExecuteCommand(new GenerateInventoryCommand())));
            }
            ResponseEngine.GetInstance(this).SendResponse();
            return true;
        }

        /// <summary>
        /// Takes the manager's P2P settings ("status;port") and starts the P2P engine on that port, on
        /// this agent's address and network, or stops it when P2P is off.
        /// </summary>
        private void ApplyP2PConfig(string p2pConfig)
        {
            var p2p = (p2pConfig ?? string.Empty).Split(';');
            var status = bool.TryParse(p2p[0], out var on) && on;
            var port = p2p.Length > 1 && int.TryParse(p2p[1], out var given) ? given : configuration.P2pPort;
            if (!status || port != configuration.P2pPort)
            {
                P2PEngine.Instance?.Stop();
            }
            configuration.P2pStatus = status;
            configuration.P2pPort = port;
            if (status && P2PEngine.Instance == null)
            {
                TryRun("P2P engine", () =>
                {
                    var address = IPAddress.TryParse(Address, out var own) ? own : IPAddress.Any;
                    var mask = IPAddress.TryParse(AddressMask, out var netmask) ? netmask : IPAddress.Any;
                    new P2PEngine(port, configuration.LocalFolderPath, address, address.GetBroadcastAddress(mask)).Start();
                });
            }
        }

        public void SendAgentInfo()
        {
            RefreshServer(false);
        }

        /// <summary>
        /// Polls the manager, acknowledges the commands received and runs them in order.
        /// </summary>
        public void GetTasksQueue()
        {
            if (!IsHelloSucceeded)
            {
                return;
            }
            List<Task> tasks;
            lock (tasksLock)
            {
                tasks = Manager.ManagerCommunication.GetTasksQueue(configuration.PulseDelay, commandInQueue > 0,
                    mqttClient != null && mqttClient.IsConnected, out var serverResponded);
                if (!serverResponded)
                {
                    logger.Warn("The manager did not answer the task queue request");
                    return;
                }
            }
            // Responses left unsent by an earlier failure go first.
            ResponseEngine.GetInstance(this).SendResponse();
            if (tasks == null || tasks.Count == 0)
            {
                return;
            }

            var commands = new List<ICommand<IModelCommand>>();
            foreach (var task in tasks)
            {
                commands.AddRange(task.Commands ?? new List<ICommand<IModelCommand>>());
            }
            var guids = commands.ConvertAll(c => c.WebGuid);
            Manager.ManagerCommunication.AckCommands(guids);
            Interlocked.Add(ref commandInQueue, commands.Count);
            IModel lastReturn = null;
            foreach (var command in commands)
            {
                try
                {
                    // A command that depends on the previous one runs only when that one succeeded.
                    var response = DependsOn.NotExecutedResponse(command, lastReturn) ?? ExecuteCommand(command);
                    lastReturn = response.ResponseValue;
                    SendCommandResponse(response);
                }
                finally
                {
                    Interlocked.Decrement(ref commandInQueue);
                }
            }
        }

        public CommandResponse ExecuteCommand(ICommand<IModelCommand> command)
        {
            IModel result = null;
            CommandResponse trayResponse = null;
            try
            {
                if (command == null)
                {
                    result = new ModelError { MessageNumber = 1060866, Message = "The command passed in parameters is null" };
                }
                else
                {
                    // As on the manager (Miletia.Manager.Dispatcher's ManagerExecutor): a tray command goes to the tray of the
                    // logged-on user; one that is an agent command too then runs on its adapter,
                    // whose result replaces the tray's.
                    var isTrayCommand = command.GetType().GetInterface(typeof(ICommandTray<>).FullName) != null;
                    if (isTrayCommand)
                    {
                        logger.Info("Send command {0} to the tray", command.GetType().Name);
                        trayResponse = Notification.NotificationProvider.ExecuteCommand((ICommandTray<IModelCommand>)command);
                        result = trayResponse != null
                            ? trayResponse.ResponseValue
                            : new ModelError { MessageNumber = 2101251, Message = "Unable to find the miletia tray" };
                    }
                    if (!isTrayCommand || command.GetType().GetInterface(typeof(ICommandAgent<>).FullName) != null)
                    {
                        result = ExecuteOnAdapter(command);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Error while executing command " + command?.GetType().Name, ex);
                result = new ModelError { MessageNumber = 4098, Message = ex.Message, MessageParams = new[] { ex.Message } };
            }

            return new CommandResponse
            {
                Date = DateTime.Now,
                WebGuid = command?.WebGuid ?? Guid.Empty,
                ResponseValue = result,
                NotificationResponse = trayResponse?.NotificationResponse ?? default,
                VisualResponse = result?.Message
            };
        }

        private IModel ExecuteOnAdapter(ICommand<IModelCommand> command)
        {
            if (adapters.TryGetValue(command.AdapterGuid, out var adapter))
            {
                logger.Info("Execute command {0} through {1}", command.GetType().Name, adapter.GetType().Name);
                return adapter.Do(command);
            }
            var message = string.Format("No adapter {0} is loaded for the command {1}", command.AdapterGuid, command.GetType().Name);
            logger.Warn(message);
            return new ModelError { MessageNumber = 4097, Message = message, MessageParams = new[] { command.GetType().Name } };
        }

        /// <summary>
        /// A connection asked by the connection launcher (Miletia.ConnectionLauncher) is started by the tray.
        /// </summary>
        private void StartConnection()
        {
            var response = ExecuteCommand(new StartConnectionCommand { Model = Connection.ConnectionProvider.InfoConnectionLauncher });
            logger.Info("Start connection {0}: {1}", Connection.ConnectionProvider.InfoConnectionLauncher?.ConnectionName, response.ResponseValue?.Message);
        }

        public void SendCommandResponse(CommandResponse commandResponse)
        {
            ResponseEngine.GetInstance(this).SendResponse(commandResponse);
        }

        public void SendCommandResponseMonitoring(CommandResponse commandResponse)
        {
            ResponseEngine.GetInstance(this).SendResponseMonitoring(commandResponse);
        }

        public void AddMonitorRuleResponseTask(MonitorRule monitorRule)
        {
            SendCommandResponseMonitoring(new CommandResponse
            {
                Date = DateTime.Now,
                ResponseValue = new ModelMonitoring { MonitorRuleGuid = monitorRule.Guid }
            });
        }

        #endregion

        #region Enlistment

        public bool EnlistAgent(string managerAddress, int managerPort)
        {
            var hostUrl = string.Format("https://{0}:{1}/", managerAddress, managerPort);
            var enlistment = new EnlistmentHttp(this, hostUrl, NetworkTools.GetWebProxy(configuration)).AddAgent(AgentInfo);
            if (enlistment == null || enlistment.AgentIdentifier == Guid.Empty)
            {
                return false;
            }
            AgentInfo.AgentIdentifier = enlistment.AgentIdentifier;
            configuration.UpdateManagerUrl(string.Format("https://{0}:{1}", managerAddress, enlistment.PortSSL > 0 ? enlistment.PortSSL : managerPort));
            configuration.UpdateConfiguration(AgentConfigurationKey.IsEnrolled, true);
            RefreshManagerCommunication();
            return true;
        }

        public void UnlistAgent()
        {
            WaitingUnenrollment = true;
        }

        internal void FinishUnenrollmentFromServer()
        {
            var url = configuration.ManagerHandlerURL;
            new EnlistmentHttp(this, string.Format("{0}://{1}:{2}/", url.Scheme, url.Host, url.Port), NetworkTools.GetWebProxy(configuration))
                .RemoveAgent(AgentIdentifier);
            configuration.UpdateConfiguration(AgentConfigurationKey.IsEnrolled, false);
            WaitingUnenrollment = false;
        }

        #endregion

        #region Session events

        public void OnLoginEvent(int sessionId, SessionChangeReason reason)
        {
            logger.Info("Session {0} logon ({1})", sessionId, reason);
            (AdapterCommon as Miletia.Adapter.Common.AdapterCommon)?.PluginAction("OnLogin", null);
        }

        public void OnLogoffEvent(int sessionId, SessionChangeReason reason)
        {
            logger.Info("Session {0} logoff ({1})", sessionId, reason);
        }

        public void OnShutdownEvent()
        {
            logger.Info("The device is shutting down");
        }

        #endregion

        #region API and MQTT

        public bool WaitApiAvailable(IApiRequestHelper requestHelper, TimeSpan timeout = default, int checkFrequency = 10)
        {
            var end = DateTime.UtcNow + timeout;
            do
            {
                try
                {
                    if (!requestHelper.CreateRequest("/").Head().IsError)
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    logger.Debug("The API is not available: {0}", ex.Message);
                }
                if (DateTime.UtcNow >= end)
                {
                    return false;
                }
                Thread.Sleep(TimeSpan.FromSeconds(checkFrequency));
            }
            while (true);
        }

        public void UpdateMqttAuthority(string mqttAuthority)
        {
            ConnectMqtt(mqttAuthority, null);
        }

        private void ConnectMqtt(string mqttAuthority, MqttCredentials credentials)
        {
            try
            {
                var authority = mqttAuthority.Contains("://") ? new Uri(mqttAuthority) : new Uri("mqtt://" + mqttAuthority);
                var builder = new MqttClientOptionsBuilder()
                    .WithClientId(AgentIdentifier.ToString())
                    .WithTcpServer(authority.Host, authority.Port > 0 ? authority.Port : 1883)
                    .WithWillTopic(mqttRootTopic + "/MqttState")
                    .WithWillPayload("false");
                if (credentials != null)
                {
                    builder.WithCredentials(credentials.User, credentials.Password);
                }
                mqttClient?.Dispose();
                mqttClient = new MqttFactory().CreateMqttClient();
                mqttClient.ApplicationMessageReceivedAsync += OnMqttMessageReceived;
                mqttClient.ConnectAsync(builder.Build()).Wait(TimeSpan.FromSeconds(30));
                if (mqttClient.IsConnected)
                {
                    if (PatchManagementStarted)
                    {
                        mqttClient.SubscribeAsync(new MqttClientSubscribeOptionsBuilder()
                            .WithTopicFilter(mqttRootTopic + "/patch-management/action/#").Build()).Wait(TimeSpan.FromSeconds(30));
                    }
                    Publish("/MqttState", true, true);
                    MqttConnected?.Invoke();
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Unable to connect to the MQTT broker " + mqttAuthority, ex);
            }
        }

        /// <summary>
        /// The manager's patch-management actions go to the supervisor (Miletia.PatchManagement), off the client's
        /// receive loop: a check waits for the Windows Update search.
        /// </summary>
        private System.Threading.Tasks.Task OnMqttMessageReceived(MqttApplicationMessageReceivedEventArgs e)
        {
            var topic = e.ApplicationMessage.Topic.Substring(mqttRootTopic.Length);
            ThreadPool.QueueUserWorkItem(_ => TryRun("patch management action " + topic,
                () => PatchManagementSupervisor.ProcessMessage(topic, e.ApplicationMessage.Payload)));
            return System.Threading.Tasks.Task.CompletedTask;
        }

        public bool Publish<T>(string topic, T payload, bool retain = false)
        {
            if (mqttClient == null || !mqttClient.IsConnected)
            {
                return false;
            }
            try
            {
                var message = new MqttApplicationMessageBuilder()
                    .WithTopic(mqttRootTopic + topic)
                    .WithPayload(JsonConvert.SerializeObject(payload))
                    .WithRetainFlag(retain)
                    .Build();
                mqttClient.PublishAsync(message).Wait(TimeSpan.FromSeconds(30));
                return true;
            }
            catch (Exception ex)
            {
                logger.Warn("Unable to publish on " + topic, ex);
                return false;
            }
        }

        public void PublishRebootRequiredStatus(bool rebootRequired)
        {
            Publish("/patch-management/rebootRequired", rebootRequired, true);
        }

        #endregion
    }
}
