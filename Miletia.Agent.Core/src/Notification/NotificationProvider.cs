/*
 * Static facade the agent uses to reach tray processes through .NET remoting over IPC.
 * StartRemotingServer registers the Miletia.Notification channel, publishes Notifier as a
 * SingleCall service and keeps a proxy to that service in the Notifier property. Every other
 * member forwards through that proxy, so each forwarded call reaches a fresh Notifier instance
 * that works on its static client lists. StartRemotingServer must run before the other members,
 * and StopRemotingServer clears the proxy again.
 */
namespace Miletia.Agent.Core.Notification
{
    using System;
    using System.Collections;
    using System.Globalization;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Channels;
    using System.Runtime.Remoting.Channels.Ipc;
    using System.Runtime.Serialization.Formatters;
    using System.Security.Permissions;
    using Miletia.Common.Agent;
    using Miletia.Common.Command;
    using Miletia.Common.Logging;
    using Miletia.Common.Models;
    using Miletia.Common.Notification;

    /// <summary>
    /// Provide to allow Notification remoting
    /// </summary>
    public static class NotificationProvider
    {
        private const int PRIORITY = 20;

        /// <summary>
        /// Gets the notifier remotingobject.
        /// </summary>
        private static Notifier Notifier { get; set; }

        /// <summary>
        /// Gets a value indicating whether HasActiveClient.
        /// </summary>
        public static bool HasActiveClient
        {
            get
            {
                // Needs StartRemotingServer to have run; the proxy is null before that and after
                // StopRemotingServer.
                return Notifier.HasActiveClient();
            }
        }

        /// <summary>
        /// Send the notification to the client tray application
        /// </summary>
        /// <param name="message">Message to notify</param>
        /// <returns>the notificationResponse</returns>
        public static NotificationResponse SendNotification(NotificationMessage message)
        {
            // Success is the default, so a null message or a failed remote call still returns
            // Success; only a value from the notifier changes it, and that value is TrayNotFound
            // when no tray took the message.
            var result = NotificationResponse.Success;
            if (message != null)
            {
                try
                {
                    result = Notifier.SendMessage(message);
                }
                catch (Exception e)
                {
                    Logger.GetLogger(null).Error("Error during notification", e);
                }
            }
            else
            {
                Logger.GetLogger(null).Warn("The message to notify was null");
            }

            return result;
        }

        /// <summary>
        /// Allows to execute a command to the Tray
        /// </summary>
        /// <param name="command">Command to execute</param>
        /// <returns>the commandResponse</returns>
        public static CommandResponse ExecuteCommand(ICommandTray<IModelCommand> command)
        {
            // Unlike the other members, this one checks for a missing proxy and answers with an
            // error model instead of calling through.
            if (Notifier == null)
            {
                return
                    new CommandResponse
                    {
                        ResponseValue =
                            new ModelError
                            {
                                Message = "The IPC Channel for communicating with the Tray is not initialized",
                                MessageNumber = 4097
                            }
                    };
            }

            // The result may be null when no subscribed tray handled the command.
            return Notifier.ExecuteCommand(command);
        }

        /// <summary>
        /// Create remoting channel and connect to tray
        /// </summary>
        /// <param name="agentInfo">The agent information</param>
        /// <param name="agentConfiguration">the agent configuration</param>
        [SecurityPermissionAttribute(SecurityAction.Demand)]
        public static void StartRemotingServer(AgentInfo agentInfo, IAgentConfiguration agentConfiguration)
        {
            Logger.GetLogger(null).Info("Start notification");
            var securityIdentifier = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null).Translate(typeof(System.Security.Principal.NTAccount));
            IDictionary props = new Hashtable();
            props["name"] = "Miletia.Notification";
            props["authorizedGroup"] = securityIdentifier.ToString();
            // The invariant culture keeps the priority text the same under any regional setting.
            props["priority"] = PRIORITY.ToString(CultureInfo.InvariantCulture);
            props["portName"] = "Miletia.Notification";

            // Full lets the binary formatter deserialize any serializable type on this channel,
            // which passing object references, such as the observers given to Subscribe, requires.
            var serverProvider = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full };
            BinaryClientFormatterSinkProvider clientProvider = new BinaryClientFormatterSinkProvider();

            //Register a channel
            try
            {
                // A failed registration is only logged; the method still publishes the service and
                // builds the proxy.
                ChannelServices.RegisterChannel(new IpcChannel(props, clientProvider, serverProvider), false);
            }
            catch (Exception e)
            {
                Logger.GetLogger(null).Error("On register channel", e);
            }

            // Activate the remote notifier-object
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(Notifier), "Notifier", WellKnownObjectMode.SingleCall);

            // GetObject only builds a proxy without contacting the service, so a broken channel
            // first shows up in the SetConfiguration call below.
            Notifier = (Notifier)Activator.GetObject(typeof(Notifier), "ipc://Miletia.Notification/Notifier");
            try
            {
                Notifier.SetConfiguration(agentInfo, agentConfiguration);
            }
            catch (RemotingException e)
            {
                Logger.GetLogger(null).Error("Error with remoting connection", e);
            }
            catch (Exception e)
            {
                Logger.GetLogger(null).Error("Error with IO connection", e);
            }
        }

        /// <summary>
        /// Send the new configuration to tray
        /// </summary>
        /// <param name="agentInfo">The agent information</param>
        /// <param name="agentConfiguration">the agent configuration</param>
        public static void UpdateInformations(AgentInfo agentInfo, IAgentConfiguration agentConfiguration)
        {
            // Forwards to SendNewConfiguration, which stores the values and pushes configuration
            // to every subscribed tray, dropping those whose remoting call fails.
            Notifier.SendNewConfiguration(agentInfo, agentConfiguration);
        }

        /// <summary>
        /// Stops the remoting server.
        /// </summary>
        public static void StopRemotingServer()
        {
            // After this, ExecuteCommand returns its error response, while the other members need
            // a new StartRemotingServer before use.
            ChannelServices.UnregisterChannel(ChannelServices.GetChannel("Miletia.Notification"));
            Notifier = null;
        }

        /// <summary>
        /// Containses the clients.
        /// </summary>
        /// <returns>True if contains</returns>
        public static bool ContainClients()
        {
            try
            {
                // Errors are logged and rethrown unchanged, so callers still see the failure.
                return Notifier.ContainClients();
            }
            catch (Exception e)
            {
                Logger.GetLogger(null).Error(e);
                throw;
            }
        }
    }
}
