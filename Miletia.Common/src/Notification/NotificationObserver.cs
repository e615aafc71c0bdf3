/*
 * Serves as the abstract base for an observer that receives notification messages from the agent
 * and sends commands on to adapters. Derived classes implement ReceiveMessage and call SetAdapters
 * to supply the common adapter and the table of adapters keyed by GUID. SetConfiguration stores
 * the agent information and configuration it is given. ExecuteCommand is the dispatch path: a
 * command implementing the generic ICommandCommon interface goes to the common adapter, any other
 * is looked up by its AdapterGuid, and the adapter's result becomes the CommandResponse value.
 * Because the class derives from MarshalByRefObject, remoting can reach instances by reference
 * across application domains.
 */
using System;
using System.Collections.Generic;
using ICSharpCode.SharpZipLib.Zip;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Plugin;
using Miletia.Engine.Pulse;

namespace Miletia.Common.Notification
{
    public abstract class NotificationObserver : MarshalByRefObject, INotificationObserver, IExecutor, IPluginContext
    {
        #region Attributs

        /// <summary>
        /// Starts empty, so lookups made before SetAdapters find nothing instead of throwing.
        /// SetAdapters replaces this reference with the caller's own dictionary, so later changes
        /// the caller makes to it are seen here.
        /// </summary>
        private IDictionary<Guid, IAdapter> adapters = new Dictionary<Guid, IAdapter>();
        /// <summary>
        /// Stays null until SetAdapters runs; ExecuteCommand and AdapterTransfer both read it.
        /// </summary>
        private IAdapterCommon adapterCommon;

        #endregion

        #region Properties

        /// <summary>
        /// Pour le retransmettre au serveur de radio
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Always reports true; no state lies behind it.
        /// </summary>
        public bool IsActive { get { return true; } }

        /// <summary>
        /// Le channel sur lequel on envoie les messages
        /// </summary>
        public string ObserverChannel { get; set; }

        /// <summary>
        /// Arrive de l'Agent, permet d'informer le service qu'une communication avec le serveur est en cours
        /// </summary>
        public bool SessionLock { get; set; }

        /// <summary>
        /// Information de l'agent
        /// </summary>
        public AgentInfo AgentInfo { get; private set; }

        public IAgentConfiguration AgentConfiguration { get; private set; }

        /// <summary>
        /// Forcer l'observer Command à vérifier si il y a de nouvelles commandes (MQTT)
        /// </summary>
        public void RefreshManagerCommunication()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Envoyer la réponse d'une commande exécutée à l'observer de commandes (HTTP)
        /// </summary>
        /// <param name="commandResponse">Réponse de la commande à envoyer</param>
        public void SendCommandResponse(CommandResponse commandResponse)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Envoyer la réponse de monitoring d'une commande exécutée à l'observer de commandes (HTTP)
        /// </summary>
        /// <param name="commandResponse">Réponse de monitoring de la commande à envoyer</param>
        public void SendCommandResponseMonitoring(CommandResponse commandResponse)
        {
            throw new NotImplementedException();
        }

        public IPulseEngine AgentPulseEngine
        {
            get { throw new NotImplementedException(); }
        }

        public IAdapterTransfer AdapterTransfer
        {
            // The as-cast yields null when no common adapter has been set or when the common
            // adapter does not implement IAdapterTransfer.
            get { return adapterCommon as IAdapterTransfer; }
        }

        #endregion

        protected NotificationObserver()
        {
            Common.Logging.Logger.GetLogger(this).Warn("Try to call not implemented function");
        }

        /// <summary>
        /// Both arguments are stored exactly as given, with no null check, and replace whatever was
        /// set before.
        /// </summary>
        protected void SetAdapters(IAdapterCommon adapter, IDictionary<Guid, IAdapter> loadedAdapters)
        {
            adapters = loadedAdapters;
            adapterCommon = adapter;
        }

        /// <summary>
        /// Permet de transmettre la configuration a l'observer
        /// </summary>
        /// <param name="agentInfo">agentInfo a usage de l'observer</param>
        /// <param name="agentConfiguration">Configuration a recuperer depuis le serveur</param>
        public virtual void SetConfiguration(AgentInfo agentInfo, IAgentConfiguration agentConfiguration)
        {
            Common.Logging.Logger.GetLogger(this).Info("Receive Agent configuration, agentInfo = {0}", agentInfo);
            AgentInfo = agentInfo;
            AgentConfiguration = agentConfiguration;
        }

        /// <summary>
        /// Recoit un message de l'agent
        /// </summary>
        /// <param name="message">Message envoyer par l'agent</param>
        /// <returns>The response.</returns>
        public abstract NotificationResponse ReceiveMessage(NotificationMessage message);

        /// <summary>
        /// Permet de lancer une commande sur plusieurs adapteurs
        /// </summary>
        /// <param name="command">Commande à exécuter par l'agent</param>
        /// <returns>
        /// Réponse de la commande
        /// </returns>
        public CommandResponse ExecuteCommand(ICommand<IModelCommand> command)
        {
            CommandResponse commandResponse = new CommandResponse();

            try
            {
                // Looks the interface up by its metadata name, where `1 marks a generic with one
                // type parameter, so any closed ICommandCommon<T> matches whatever T is.
                if (command.GetType().GetInterface("ICommandCommon`1") != null)
                {
                    Common.Logging.Logger.GetLogger(this).Info("It is a common command use AdapterCommon.");
                    // If no common adapter has been set, this line throws, and the outer catch
                    // turns that into the ModelError response.
                    commandResponse.ResponseValue = adapterCommon.Do(command);
                }
                else
                {
                    try
                    {
                        Common.Logging.Logger.GetLogger(this).Debug("Searching adapter...");
                        Common.Logging.Logger.GetLogger(this).Debug("Command guid is : {0}", command.CommandGuid);
                        Common.Logging.Logger.GetLogger(this).Debug("Command type is : {0}", command.GetType());
                        Common.Logging.Logger.GetLogger(this).Debug("Adapter guid is : {0}", command.AdapterGuid);

                        // An unknown AdapterGuid only logs how many adapters are loaded, and this
                        // method then leaves ResponseValue unassigned.
                        if (adapters.ContainsKey(command.AdapterGuid))
                        {
                            commandResponse.ResponseValue = adapters[command.AdapterGuid].Do(command);
                        }
                        else
                        {
                            Common.Logging.Logger.GetLogger(this).Info("Adapter not found in list of {0} adapters", adapters.Count);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from an adapter's Do are logged and swallowed here. The
                        // caller therefore gets a response without a ModelError, unlike failures
                        // on the common-adapter path.
                        Common.Logging.Logger.GetLogger(this).Error("Error during Do command");
                        Common.Logging.Logger.GetLogger(this).Error(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Logging.Logger.GetLogger(this).Error(ex);
                // Only failures outside the inner try reach this point, such as those from the
                // interface check or the common-adapter branch; the error number and text are
                // fixed.
                commandResponse.ResponseValue = new ModelError
                {
                    MessageNumber = 0x00F01001,
                    Message = "Error in ExecuteCommand, NotificationObserver"
                };
            }

            return commandResponse;
        }

        #region Implémentation du RequestExecutor

        public void AddMonitorRuleResponseTask(Monitoring.MonitorRule monitorRule)
        {
            throw new NotImplementedException();
        }

        #endregion

        public bool CanReboot { get; set; }
    }
}
