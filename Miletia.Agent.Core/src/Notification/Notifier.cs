namespace Miletia.Agent.Core.Notification
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Remoting;
    using Miletia.Common.Agent;
    using Miletia.Common.Command;
    using Miletia.Common.Logging;
    using Miletia.Common.Models;
    using Miletia.Common.Notification;

    /// <summary>
    /// Handles the subscription from the clients and call them for the notificaiton
    /// </summary>
    public class Notifier : MarshalByRefObject, INotifier
    {
        /// <summary>
        /// List of all clients connected
        /// </summary>
        private static readonly IList<INotificationObserver> clients = new List<INotificationObserver>();

        /// <summary>
        /// List of all client uri connected
        /// </summary>
        private static readonly IList<Guid> clientsGuid = new List<Guid>();

        /// <summary>
        /// Taken only around list changes in the Subscribe and UnSubscribe overloads.
        /// </summary>
        private readonly object objLock = new object();

        private AgentInfo agentInfo;

        private IAgentConfiguration agentConfiguration;

        /// <summary>
        /// Exists at least one active client (Tray application)
        /// </summary>
        /// <returns>True if has active client</returns>
        public bool HasActiveClient()
        {
            var result = false;
            Logger.GetLogger(this, null).Debug("Check if tray is active on {0} remoting client", clientsGuid.Count);
            // This mode consults the Guid list only; the reference list is ignored here, and the
            // reverse holds in the else branch.
            if (NotificationHelper.CROSS_REMOTING)
            {
                Logger.GetLogger(this, null).Debug("Check tray on CROSS_REMOTING");
                for (int i = clientsGuid.Count - 1; i > -1; i--)
                {
                    try
                    {
                        // Connect only builds a proxy, so a tray whose channel is gone fails on
                        // the IsActive read below, not on this line.
                        var client =
                            RemotingServices.Connect(typeof(NotificationObserver), "ipc://Miletia.Observer" + clientsGuid[i] + "/Observer") as
                            NotificationObserver;
                        if (client != null)
                        {
                            // IsActive is evaluated before result, so one active tray does not
                            // short-circuit the loop; every client is asked, and each unreachable
                            // one is pruned.
                            result = client.IsActive || result;
                        }
                    }
                    catch (RemotingException)
                    {
                        // A RemotingException removes the tray for good; any other exception is
                        // logged and the entry is kept for the next call. Example: with Guids A,
                        // B, C where B's channel is closed, the loop asks C, drops B at index 1,
                        // then asks A at index 0.
                        clientsGuid.RemoveAt(i);
                    }
                    catch (Exception ex)
                    {
                        Logger.GetLogger(this, null).Error("Remoting client was disconnected", ex);
                    }
                }
            }
            else
            {
                Logger.GetLogger(this, null).Debug("Send notification on other", clients.Count);
                for (int i = clients.Count - 1; i > -1; i--)
                {
                    try
                    {
                        result = clients[i].IsActive || result;
                    }
                    catch (RemotingException)
                    {
                        // Here the stored reference is called directly, and a RemotingException
                        // drops it from the list just as in the Guid branch.
                        clients.RemoveAt(i);
                    }
                    catch (Exception ex)
                    {
                        Logger.GetLogger(this, null).Error("Remoting client was disconnected", ex);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Adds remoting client in list
        /// </summary>
        /// <param name="client">The notification observer client</param>
        public void Subscribe(INotificationObserver client)
        {
            Logger.GetLogger(this, null).Debug("Try to add new remoting client");
            if (client != null)
            {
                lock (objLock)
                {
                    // Configuration is pushed before the Add, so a client that fails this first
                    // call raises the exception back to the subscriber and is never listed; a
                    // client subscribed twice appears twice.
                    SendConfiguration(client);
                    clients.Add(client);
                }

                Logger.GetLogger(this, null).Debug("New client added : {0}", client.ObserverChannel);
            }
            else
            {
                Logger.GetLogger(this, null).Warn("Param client to subscribe is null");
            }
        }

        /// <summary>
        /// Remove remoting client from list
        /// </summary>
        /// <param name="client">The notification observer client</param>
        public void UnSubscribe(INotificationObserver client)
        {
            Logger.GetLogger(this, null).Debug("Remove remoting client");
            if (client != null)
            {
                lock (objLock)
                {
                    // Removes only the first matching entry; an unknown client leaves the list
                    // unchanged.
                    clients.Remove(client);
                }

                Logger.GetLogger(this, null).Debug("Client removed : {0}", client.ObserverChannel);
            }
            else
            {
                Logger.GetLogger(this, null).Warn("Param client to unsubscribe is null");
            }
        }

        /// <summary>
        /// Adds remoting client in list
        /// </summary>
        /// <param name="clientUriGuid">The GUID in the name of the tray's observer channel</param>
        public void Subscribe(Guid clientUriGuid)
        {
            Logger.GetLogger(this, null).Debug("Try to add new remoting client");
            // Guid.Empty is treated as a missing value and rejected with a warning.
            if (clientUriGuid != Guid.Empty)
            {
                lock (objLock)
                {
                    var client =
                        RemotingServices.Connect(typeof(NotificationObserver), "ipc://Miletia.Observer" + clientUriGuid + "/Observer") as NotificationObserver;
                    if (client != null)
                    {
                        // The configuration push is the first real call to the tray, so if its
                        // observer channel is unreachable the exception leaves this method and the
                        // Guid is not recorded.
                        SendConfiguration(client);
                        clientsGuid.Add(clientUriGuid);
                        Logger.GetLogger(this, null).Debug("New client added : {0}", client.ObserverChannel);
                    }
                }
            }
            else
            {
                Logger.GetLogger(this, null).Warn("Param client to subscribe is null");
            }
        }

        /// <summary>
        /// Remove remoting client from list
        /// </summary>
        /// <param name="clientUriGuid">The GUID in the name of the tray's observer channel</param>
        public void UnSubscribe(Guid clientUriGuid)
        {
            Logger.GetLogger(this, null).Debug("Remove remoting client");
            if (clientUriGuid != Guid.Empty)
            {
                lock (objLock)
                {
                    // Removes the first matching Guid; an unknown Guid is ignored.
                    clientsGuid.Remove(clientUriGuid);
                }
            }
            else
            {
                Logger.GetLogger(this, null).Warn("Param client to unsubscribe is null");
            }
        }

        /// <summary>
        /// Sets the new configuration of the agent
        /// </summary>
        /// <param name="info">The agent info</param>
        /// <param name="configuration">The agent configuration</param>
        public void SetConfiguration(AgentInfo info, IAgentConfiguration configuration)
        {
            // Only stores the values on this instance; nothing is sent to clients.
            this.agentInfo = info;
            this.agentConfiguration = configuration;
        }

        /// <summary>
        /// Sets and Sends the new configuration of the agent to all clients
        /// </summary>
        /// <param name="info">The agent info</param>
        /// <param name="configuration">The agent configuration</param>
        public void SendNewConfiguration(AgentInfo info, IAgentConfiguration configuration)
        {
            // Clients receive the values read from AgentService.Instance inside SendConfiguration,
            // not the parameters passed here.
            SetConfiguration(info, configuration);
            Logger.GetLogger(this, null).Debug("Send new configuration to {0} remoting client", clientsGuid.Count);
            if (NotificationHelper.CROSS_REMOTING)
            {
                Logger.GetLogger(this, null).Debug("Send new configuration on CROSS_REMOTING");
                for (int i = clientsGuid.Count - 1; i > -1; i--)
                {
                    try
                    {
                        var client =
                            RemotingServices.Connect(typeof(NotificationObserver), "ipc://Miletia.Observer" + clientsGuid[i] + "/Observer") as NotificationObserver;
                        SendConfiguration(client);
                    }
                    catch (RemotingException)
                    {
                        // A tray dropped here gets no further configuration, messages or commands
                        // until it subscribes again.
                        clientsGuid.RemoveAt(i);
                    }
                    catch (Exception ex)
                    {
                        Logger.GetLogger(this, null).Error("Remoting client was disconnected", ex);
                    }
                }

                // Cross mode returns here, so the reference list is walked only when
                // CROSS_REMOTING is off.
                return;
            }

            Logger.GetLogger(this, null).Debug("Send new configuration on Other");
            for (int i = clients.Count - 1; i > -1; i--)
            {
                try
                {
                    SendConfiguration(clients[i]);
                }
                catch (RemotingException)
                {
                    clients.RemoveAt(i);
                }
                catch (Exception ex)
                {
                    Logger.GetLogger(this, null).Warn("Remoting client was disconnected", ex);
                }
            }
        }

        /// <summary>
        /// Sends the notification
        /// </summary>
        /// <param name="message">The message</param>
        /// <returns>The notification response</returns>
        public NotificationResponse SendMessage(NotificationMessage message)
        {
            // TrayNotFound also means not yet delivered: once any tray returns another value, the
            // remaining entries are skipped, so the message reaches at most one tray, trying the
            // most recently subscribed first.
            var result = NotificationResponse.TrayNotFound;
            Logger.GetLogger(this, null).Info("Send notification to {0} remoting client", clientsGuid.Count);
            if (NotificationHelper.CROSS_REMOTING)
            {
                Logger.GetLogger(this, null).Debug("Send notification on CROSS_REMOTING");
                for (int i = clientsGuid.Count - 1; i > -1; i--)
                {
                    try
                    {
                        var client =
                            RemotingServices.Connect(typeof(NotificationObserver), "ipc://Miletia.Observer" + clientsGuid[i] + "/Observer") as NotificationObserver;
                        // Example: with Guids A, B, C, C's session is locked and yields
                        // TrayNotFound, B returns Success, and A is only connected to, never sent
                        // the message.
                        if (result == NotificationResponse.TrayNotFound)
                        {
                            result = SendMessage(client, message);
                        }
                    }
                    catch (RemotingException)
                    {
                        clientsGuid.RemoveAt(i);
                    }
                    catch (Exception ex)
                    {
                        Logger.GetLogger(this, null).Error("Remoting client was disconnected", ex);
                    }
                }
            }
            else
            {
                Logger.GetLogger(this, null).Debug("Send notification on other", clients.Count);
                for (int i = clients.Count - 1; i > -1; i--)
                {
                    try
                    {
                        // Entries after the first delivery are not called at all, so a dead one
                        // among them stays listed until a later call fails on it.
                        if (result == NotificationResponse.TrayNotFound)
                        {
                            result = SendMessage(clients[i], message);
                        }
                    }
                    catch (RemotingException)
                    {
                        clients.RemoveAt(i);
                    }
                    catch (Exception ex)
                    {
                        Logger.GetLogger(this, null).Error("Remoting client was disconnected", ex);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Execute command
        /// </summary>
        /// <param name="command">The command to execute</param>
        /// <returns>The command response</returns>
        public CommandResponse ExecuteCommand(ICommandTray<IModelCommand> command)
        {
            // Null means no tray has answered yet; it is also the return value when the list is
            // empty or every tray is locked or gone.
            CommandResponse result = null;

            Logger.GetLogger(this, null).Info("Execute command to {0} remoting client", clientsGuid.Count);
            if (NotificationHelper.CROSS_REMOTING)
            {
                Logger.GetLogger(this, null).Debug("Execute command on CROSS_REMOTING");
                for (int i = clientsGuid.Count - 1; i > -1; i--)
                {
                    try
                    {
                        var client =
                            RemotingServices.Connect(typeof(NotificationObserver), "ipc://Miletia.Observer" + clientsGuid[i] + "/Observer") as NotificationObserver;
                        if (result == null)
                        {
                            // As with messages, the first tray to return a non-null response ends
                            // the sending; the others are skipped.
                            result = ExecuteCommand(client, command);
                        }
                    }
                    catch (RemotingException)
                    {
                        clientsGuid.RemoveAt(i);
                    }
                    catch (Exception ex)
                    {
                        Logger.GetLogger(this, null).Error("Remoting client was disconnected", ex);
                    }
                }
            }
            else
            {
                Logger.GetLogger(this, null).Debug("Execute command on Other");
                for (int i = clients.Count - 1; i > -1; i--)
                {
                    try
                    {
                        if (result == null)
                        {
                            result = ExecuteCommand(clients[i], command);
                        }
                    }
                    catch (RemotingException)
                    {
                        clients.RemoveAt(i);
                    }
                    catch (Exception ex)
                    {
                        Logger.GetLogger(this, null).Warn("Remoting client was disconnected", ex);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Execute a command to the observer
        /// </summary>
        /// <param name="observer">The observer</param>
        /// <param name="command">The command</param>
        /// <returns>The command response</returns>
        private CommandResponse ExecuteCommand(INotificationObserver observer, ICommandTray<IModelCommand> command)
        {
            CommandResponse result = null;
            // SessionLock is itself a remote read, so a dead tray throws here and is pruned by the
            // calling loop; a locked session is skipped with a null result.
            if (observer != null && !observer.SessionLock)
            {
                Logger.GetLogger(this, null).Info("Try to execute command to : {0}", observer.ObserverChannel);
                result = observer.ExecuteCommand(command);
            }

            return result;
        }

        /// <summary>
        /// Sends the message.
        /// </summary>
        /// <param name="observer">The observer.</param>
        /// <param name="message">The message.</param>
        /// <returns>The notif response</returns>
        private NotificationResponse SendMessage(INotificationObserver observer, NotificationMessage message)
        {
            var result = NotificationResponse.TrayNotFound;
            // Same rule as the command overload: a null or locked observer gives TrayNotFound, so
            // the loop tries the next tray.
            if (observer != null && !observer.SessionLock)
            {
                Logger.GetLogger(this, null).Info("Try to send message to : {0}", observer.ObserverChannel);
                result = observer.ReceiveMessage(message);
            }

            return result;
        }

        /// <summary>
        /// Sends the configuration to notificationClient.
        /// </summary>
        /// <param name="notificationClient">The notificationClient</param>
        private void SendConfiguration(INotificationObserver notificationClient)
        {
            // When no agent service instance exists, nothing is sent and no error is raised;
            // otherwise the observer gets the service's current info and configuration.
            var agentService = AgentService.Instance;
            if (agentService != null)
            {
                notificationClient.SetConfiguration(agentService.AgentInfo, agentService.AgentConfiguration);
            }
        }

        /// <summary>
        /// Containses the clients.
        /// </summary>
        /// <returns>True if contains</returns>
        public bool ContainClients()
        {
            // Counts both lists whatever the mode; entries leave them only when a call fails, so a
            // closed tray can still be counted.
            return clientsGuid.Count > 0 || clients.Count > 0;
        }

        /// <summary>
        /// IsAlive methods used by client to know if remoting service is alive
        /// </summary>
        /// <returns>True if server is alive</returns>
        public bool IsAlive()
        {
            // The value carries no state: a client learns the service is reachable because the
            // call completes instead of throwing.
            return true;
        }
    }
}
