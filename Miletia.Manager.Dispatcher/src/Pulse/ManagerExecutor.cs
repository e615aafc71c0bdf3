/*
 * Executes commands on the manager host and routes their results back to the server side.
 * ExecuteCommand chooses a handler: common commands whose AdapterGuid matches AdapterCommon go to
 * the common adapter, and any other command is looked up by AdapterGuid among the adapters loaded
 * at construction. Refusals, missing adapters and thrown exceptions all end up as a ModelError or
 * ModelWarning in the response rather than propagating. SendCommandResponse tags each response
 * with the manager's GUID and queues it in the AgentTaskResponseEngine singleton. Several
 * agent-only members throw NotSupportedException, and AgentConfiguration returns null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Miletia.Adapter.Common;
using Miletia.Common;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Monitoring;
using Miletia.Common.Notification;
using Miletia.Common.Plugin;
using Miletia.Engine.Pulse;
using Miletia.Manager.Common.Utils;
using Miletia.Manager.Dispatcher.Extensions;
using Miletia.Manager.Engine;

namespace Miletia.Manager.Dispatcher.Pulse
{
    public class ManagerExecutor : IExecutor, IPluginContext
    {
        /// <summary>
        /// Keyed by adapter GUID; filled once in the constructor and never changed afterwards in
        /// this class.
        /// </summary>
        private readonly IDictionary<Guid, IAdapter> adapters;
        private readonly IAdapterCommon adapterCommon;

        public ManagerExecutor()
        {
            // The factory receives this executor as the plugin context for both the common adapter
            // and the loaded adapters.
            var adapterFactory = AdapterFactory.GetInstance();
            adapterCommon = adapterFactory.GetAdapterCommon(this);
            adapters = adapterFactory.GetLoadedAdapters(this);
        }

        /// <summary>
        /// Sends the command response.
        /// </summary>
        /// <param name="response">The response.</param>
        public void SendCommandResponse(CommandResponse response)
        {
            Logger.GetLogger(this).Debug("Send response to the web server");
            // A null response is only logged; nothing is queued.
            if (response != null)
            {
                Logger.GetLogger(this).Debug("Send response for command: {0} - {1}", response.GetType().Name, response.WebGuid.ToString());
                AgentTaskResponse agentTask = new AgentTaskResponse { AgentIdentifier = DispatcherExtension.MANAGER_GUID, Response = response };
                AgentTaskResponseEngine engine = AgentTaskResponseEngine.Instance;
                // A receipt run is started only when Add returns true, each time with a fresh
                // TaskProcessEngine; when Add returns false this call starts nothing.
                if (engine.Add(agentTask))
                {
                    TaskProcessEngine command = new TaskProcessEngine();
                    engine.StartTaskReceiptResponse(command);
                }
            }
        }

        public void AddMonitorRuleResponseTask(MonitorRule monitorRule)
        {
            Logger.GetLogger(this).Debug("Send response to the web server");
            if (monitorRule != null)
            {
                TaskProcessEngine command = new TaskProcessEngine();
                // Unlike SendCommandResponse, monitor rules are published directly under the
                // manager's GUID and bypass AgentTaskResponseEngine.
                command.PublishMonitorRuleResponseTask(DispatcherExtension.MANAGER_GUID, monitorRule);
            }
        }
		
		/// <summary>
        /// Sends the command response monitoring.
        /// </summary>
        /// <param name="response">The response.</param>
        public void SendCommandResponseMonitoring(CommandResponse response)
        {
            Logger.GetLogger(this).Debug("Send monitoring response to the web server");
            // Monitoring responses take the same path as ordinary ones; only the log line differs.
            SendCommandResponse(response);
        }

        /// <summary>
        /// Executes the command.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <returns></returns>
        public CommandResponse ExecuteCommand(ICommand<IModelCommand> command)
        {
            CommandResponse response = new CommandResponse();
            // Defaults to Agreed, so a command without a notification is executed.
            NotificationResponse notificationResponse = NotificationResponse.Agreed;

            Logger.GetLogger(this).Info("Execute command : {0}", command.GetType().FullName);

            //notif on server is in the command for poco and not in the task as other agent
            if (command.Notification != null)
            {
                // SendNotification in this class returns Agreed for every message, so the refusal
                // branch below is not reached through this call.
                notificationResponse = SendNotification(command.Notification);
            }
            if (notificationResponse != NotificationResponse.Disagreed)
            {
                Logger.GetLogger(this).Debug("Get interface");

                // Both tests must hold: the command implements the open generic ICommandCommon<>,
                // matched by its FullName, and its AdapterGuid equals the GUID of the
                // AdapterCommon type. A common command naming any other adapter falls through to
                // the dictionary lookup instead.
                if (command.GetType().GetInterface(typeof(ICommandCommon<>).FullName) != null &&
                    command.AdapterGuid == typeof(AdapterCommon).GUID)
                {
                    Logger.GetLogger(this).Debug("It is a common command use AdapterCommon.");
                    Logger.GetLogger(this).Debug("Do command");
                    try
                    {
                        response.ResponseValue = adapterCommon.Do(command);
                    }
                    catch (Exception ex)
                    {
                        Logger.GetLogger(this).Warn("Error during execute adapterCommon command, {0}", command.GetType().FullName);
                        Logger.GetLogger(this).Warn(ex);
                        // The exception is replaced by error 2101250 carrying the command's type
                        // name, so a response is still produced and sent; the details appear only
                        // in the log.
                        response.ResponseValue = new ModelError
                        {
                            MessageNumber = 2101250,
                            Message = $"Error during execute command, {command.GetType().FullName}"
                        };
                    }
                }
                else
                {
                    Logger.GetLogger(this).Debug("Searching adapter ...");
                    Logger.GetLogger(this).Debug("Command guid is : {0}", command.CommandGuid);
                    Logger.GetLogger(this).Debug("Command type is : {0}", command.GetType());
                    Logger.GetLogger(this).Debug("Adapter guid is : {0}", command.AdapterGuid);

                    
                    // An AdapterGuid absent from the loaded set leads to error 2101252 below.
                    if (adapters.ContainsKey(command.AdapterGuid))
                    {
                        IAdapter adapter = adapters[command.AdapterGuid];
                        // No tray response is ever obtained, so every tray command gets the
                        // "Unable to find the miletia tray" error here.
                        if (command.GetType().GetInterface(typeof(ICommandTray<>).FullName) != null)
                        {
                            Logger.GetLogger(this).Debug("Send command to the tray");
                            CommandResponse trayResponse = null;
                            if (trayResponse == null)
                            {
                                response.ResponseValue = new ModelError
                                {
                                    MessageNumber = 2101251,
                                    Message = "Unable to find the miletia tray"
                                };
                            }
                            else
                            {
                                response = trayResponse;
                            }
                        }
                        // Commands that implement only ICommandTray<> skip the adapter. A command
                        // implementing both ICommandAgent<> and ICommandTray<> also runs here, and
                        // its result overwrites the tray error set just above.
                        if (command.GetType().GetInterface(typeof (ICommandAgent<>).FullName) != null ||
                            command.GetType().GetInterface(typeof (ICommandTray<>).FullName) == null)
                        {

                            try
                            {
                                response.ResponseValue = adapter.Do(command);
                            }
                            catch (Exception e)
                            {
                                Logger.GetLogger(this).Error("Error during Do command");
                                Logger.GetLogger(this).Error(e);
                                response.ResponseValue = new ModelError
                                {
                                    MessageNumber = 2101253,
                                    Message = "Error during execute command"
                                };
                            }
                        }
                    }
                    else
                    {
                        Logger.GetLogger(this).Debug("Adapter not found in list of {0} adapters", adapters.Count);
                        response.ResponseValue = new ModelError
                        {
                            MessageNumber = 2101252,
                            Message = "Adapter not found"
                        };
                    }
                }
                // This text is set on every path the user did not refuse, including error paths;
                // the actual outcome is carried in ResponseValue.
                response.VisualResponse = string.Format("Execution of command {0} was successful", command.GetType().Name);
            }
            else
            {
                response.ResponseValue = new ModelWarning
                {
                    MessageNumber = 2101256,
                    Message = "The user has refused to execute command"
                };
                response.VisualResponse = "The user has refused to execute command.";
            }
            // The command's WebGuid is copied so the response can be matched to the command it
            // answers.
            response.WebGuid = command.WebGuid;
            response.NotificationResponse = notificationResponse;
            // Stamped with local time, not UTC.
            response.Date = DateTime.Now;
            return response;
        }

        /// <summary>
        /// Never assigned in this class, so it stays null.
        /// </summary>
        public AgentInfo AgentInfo { get; private set; }

        public IAgentConfiguration AgentConfiguration
        {
            get
            {
                return null;
            }
        }

        void IExecutor.RefreshManagerCommunication()
        {
            throw new NotSupportedException();
        }



        /// <summary>
        /// The internal setter is used by DispatcherExtension's object initializer to hand over the
        /// manager's pulse engine.
        /// </summary>
        public IPulseEngine AgentPulseEngine { get; internal set; }
        IAdapterTransfer IExecutor.AdapterTransfer
        {
            get { throw new NotSupportedException(); }
        }

        public bool CanReboot { get; set; }

        public string ManagerGetRepeaterID(bool remote = false)
        {
            throw new NotSupportedException();
        }

        public void ManagerIsConnected(bool isConnected)
        {
            throw new NotSupportedException();
        }

        private NotificationResponse SendNotification(NotificationMessage message)
        {
            return NotificationResponse.Agreed;
        }
    }
}
