/*
 * Handles an agent's hello handshake with the manager, its enrollment state and its pulse records.
 * Each public AgentSayHello builds a HelloResult with MQTT endpoints and the P2P file-transfer
 * setting, then opens a transaction. It refreshes the saved manager configuration once through the
 * static EnlistmentManager.UpToDateConfiguration flag, finds or enlists the agent, and passes it
 * to the private AgentSayHello. That method parses the agent's data and calls UpdateAgent, which
 * re-enrolls the agent, cancels commands it had received and records its pulse. After the commit,
 * NotifyAgentSayHello raises monitor events, runs automatic policies and refreshes the async
 * views; SetAgentOffline is the reverse path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Miletia.Async;
using Miletia.BaseConfiguration;
using Miletia.Common.Actions;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Communication;
using Miletia.Common.Logging;
using Miletia.Common.Models.Common;
using Miletia.Common.Models.Plugin;
using Miletia.Common.Models.ProfilManagement;
using Miletia.Common.Utils;
using Miletia.Common.Web;
using Miletia.Common.Commands.Common;
using Miletia.Common.Commands.Plugin;
using Miletia.Dao;
using Miletia.Dao.Repository;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Identity;
using Miletia.Dao.Repository.Tasks;
using Miletia.Dao.Repository.WebManager;
using Miletia.Dao.Wrapper;
using Miletia.FileTransfer;
using Miletia.LicenseEngine;
using Miletia.Manager.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Identity;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.WebApi;
using Miletia.Manager.Common.Event;
using Miletia.Manager.Common.Utils;
using Miletia.Manager.PluginsEngine;
using Miletia.Manager.Queue;
using Miletia.ManagerMqtt;

using Miletia.VncSecureEngine;

using ResponseState = Miletia.Manager.Common.Domain.Tasks.ResponseState;
using Miletia.SchedulingEngine;

namespace Miletia.Manager.Engine
{
    /// <summary>
    /// Keeps no per-agent fields: every method receives the agent, or its identifier, together with
    /// the DAO context or transaction it should work in. The collaborators are built from
    /// singletons in the constructor, and the Set* methods can replace them.
    /// </summary>
    public class AgentProcessEngine
    {
        #region Properties

        private readonly ILogger _logger;
        /// <summary>
        /// May be null, since the constructor reads the license manager through it with ?.; when it
        /// is null, the private hello neither registers nor parses a non-persistent agent.
        /// </summary>
        private GlobalCommon globalCommon;
        private DaoFactory daoFactory;
        private readonly AsyncRequestEngine _asyncEngine;
        private IWrapperAdapterFactory adapterFactory;
        private IWrapperDaoManagerConfiguration managerConfiguration;
        private IWrapperManagerMonitorEvent managerMonitorEvent;

        /// <summary>
        /// Used by both hello paths to enlist unknown or mismatched agents, and by ReenrollAgent
        /// for agents in the New state, where a null value leaves the agent unenrolled.
        /// </summary>
        private EnlistmentManager enlistmentManager;

        /// <summary>
        /// May be null. In the WaitingEnrollment case, a null manager makes the lifted comparison
        /// null &gt;= 0 false, so the agent drops back to New.
        /// </summary>
        private ILicenseManager _licenseManager;
        /// <summary>
        /// Used only by SetAgentOffline to stop the agent's remote connection.
        /// </summary>
        private IVncSecureEngine _vncSecureEngine;

        #endregion

        #region Contructor
        /// <summary>
        /// GlobalCommon.Instance is read first because EnlistmentManager and the license lookup are
        /// both built from it.
        /// </summary>
        public AgentProcessEngine()
        {
            _logger = Logger.GetLogger(this);
            globalCommon = GlobalCommon.Instance;
            daoFactory = new DaoFactory();
            adapterFactory = new WrapperAdapterFactory();
            managerConfiguration = new WrapperDaoManagerConfiguration();
            managerMonitorEvent = new WrapperManagerMonitorEvent();
            enlistmentManager = new EnlistmentManager(globalCommon);
            _licenseManager = globalCommon?.GetEngine<LicenseManager>();
            _vncSecureEngine = VncSecureEngine.VncSecureEngine.Instance;
            _asyncEngine = AsyncRequestEngine.Instance;
        }
        
        /// <summary>
        /// Replaces the singleton taken in the constructor; it must be called before
        /// SetAgentOffline for the new engine to be used.
        /// </summary>
        public void SetVncSecureEngine(IVncSecureEngine vncSecureEngine)
        {
            _vncSecureEngine = vncSecureEngine;
        }

        #endregion

        #region Service Methodes

        /// <summary>
        /// Mark the agent as offline and stop its secure remote connection
        /// </summary>
        /// <param name="daoContext"></param>
        /// <param name="agentIdentifier"></param>
        public virtual bool SetAgentOffline(IDaoContext daoContext, Guid agentIdentifier)
        {
            var result = false;
            // An empty identifier returns false without touching the database.
            if (agentIdentifier != Guid.Empty)
            {
                var daoAgent = daoContext.Create<DaoAgent>();
                var agent = daoAgent.Get(agentIdentifier);
                // An unknown agent also returns false, and nothing is written.
                if (agent != null)
                {
                    var daoLastPulse = daoContext.Create<DaoLastPulse>();
                    var lastPulse = daoLastPulse.GetByAgentIdentifier(agent.AgentIdentifier);
                    // When the agent has no last-pulse row, none is created; only the connection
                    // is stopped.
                    if (lastPulse != null)
                    {
                        lastPulse.IsOnline = false;
                        daoLastPulse.Update(lastPulse);
                    }
                    // The return value comes only from StopConnection, so a successful offline
                    // mark still returns false if stopping fails; no commit happens here, because
                    // the caller's context owns the transaction.
                    result = _vncSecureEngine.StopConnection(daoContext, agent, force: false);
                }
            }
            return result;
        }

        /// <summary>
        /// Runs only when the configuration allows agents that differ by one MAC address. If the
        /// stored agent that differs by one MAC under the guessed reason is this same agent, its
        /// generated hash is copied into the saved hash on both the identity and the agent. The
        /// hash-mismatch test in the transaction overload then sees them as equal and updates the
        /// agent instead of enlisting it again.
        /// </summary>
        private void UpdateSavedHashFromExistingAgentWithOneMacDifference(DaoAgent daoAgent, AgentPoco agent, AgentIdentity agentIdentity)
        {
            if (agent != null && agentIdentity != null && ConfigurationManager.OneMacDiffIsAllowed())
            {
                var reason = ManagerCommon.GuessDuplicationReason(agentIdentity, true);
                var agentWithOneMediaDifference = daoAgent.GetAgentWithOnlyOneMacDifference(agentIdentity, reason);
                if (agentWithOneMediaDifference != null && agentWithOneMediaDifference == agent)
                {
                    //replace saved hash in identity with generated hash to ensure it updates the agent
                    agentIdentity.SavedHash = agentIdentity.GeneratedHash;
                    agent.SavedHash = agentIdentity.SavedHash;
                }
            }
        }

        /// <summary>
        /// Say hello to the manager from the agent, and check if the agent is known or not.
        /// </summary>
        /// <param name="daoContext">Database connexion manager.</param>
        /// <param name="agentIdentifier">Guid of the known agent.</param>
        /// <param name="agentInfo">General information about the agent.</param>
        /// <returns>Return the success of the enrolment. If the version of the agent is incompatible with
        /// the manager, the result will always be fail, and false, else result can be ok and false, in that
        /// case, it's updates and is known from manager.</returns>
        public virtual HelloResult AgentSayHello(IDaoContext daoContext, Guid agentIdentifier, AgentInfo agentInfo)
        {
            if (daoContext == null)
            {
                throw new ArgumentNullException(nameof(daoContext));
            }

            // An empty Guid is rejected like a null argument, so every caller must already have an
            // identifier.
            if (agentIdentifier == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(agentIdentifier));
            }

            if (agentInfo == null)
            {
                throw new ArgumentNullException(nameof(agentInfo));
            }

            bool p2pStatus = false;
            // Each value falls back to the lambda's default; P2PConfig is "status;port", for
            // example "False;13500" with both defaults or "True;13500" once P2P is enabled.
            DaoManagerConfiguration.GetConfig<bool>("FileTransfer.P2P.Status", out p2pStatus, value => false);
            int p2pPort = 0;
            DaoManagerConfiguration.GetConfig<int>("FileTransfer.P2P.Port", out p2pPort, value => 13500);

            // AgentIdentifier starts empty and is set only when the private hello succeeds, so the
            // caller gets Guid.Empty for both an unknown agent and a failed update.
            var result = new HelloResult
            {
                AgentIdentifier = Guid.Empty, 
                PulseFrequency = ConfigurationManager.GetPulseFrequency(agentInfo.DeviceAgentVersion),
                ManagerVersion = LicenseUtils.ManagerVersion,
                MqttAuthority = string.Empty,
                MqttAuthorityMqtts = string.Empty,
                MqttManagerId = string.Empty,
                MqttCredentials = null,
                P2PConfig = $"{p2pStatus};{p2pPort}"
            };
            // When MQTT is unavailable, the MQTT fields keep their empty defaults and the hello
            // continues without them.
            try
            {
                MqttInfo mqttInfo = MqttEngine.GetMqttInfo();
                result.MqttAuthority = mqttInfo.WssEndPoint;
                result.MqttAuthorityMqtts = mqttInfo.SslEndPoint;
                result.MqttManagerId = mqttInfo.MqttRootTopicForAgents;
                result.MqttCredentials = mqttInfo.GetCredentials(agentInfo);
            }
            catch (MqttNotAvailableException)
            {
                _logger.Debug($"MQTT is not available => unable to give MQTT info to agent {agentInfo?.AgentIdentifier}");
            }

            // Begin(false) opens the transaction in which every later read and write of this hello
            // happens.
            daoContext.Transaction.Begin(false);

            // The flag is static and shared by all instances, so only the first hello after it is
            // cleared saves the current configuration.
            if (!EnlistmentManager.UpToDateConfiguration)
            {
                daoContext.CreateManagerConfiguration().SaveCurrentConfiguration();
                EnlistmentManager.UpToDateConfiguration = true;
            }

            var daoAgent = daoContext.Create<DaoAgent>();
            // When no agent is stored under this identifier, any identity with the same Guid is
            // flagged as failed, ForceAddAgent is set, and no agent data is loaded or returned.
            var agent = daoAgent.Get(agentIdentifier);
            //Maybe the agentIdentifier wasn't find because the agent change his identifier
            if (agent == null)
            {
                //Remove the identity because it's not valid
                var daoAgentIdentity = daoContext.Create<DaoAgentIdentity>();
                var agentIdentity = daoAgentIdentity.Get(agentIdentifier);
                if (agentIdentity != null)
                {
                    agentIdentity.Failure = true;
                    daoAgentIdentity.Update(agentIdentity);
                }
                
                result.ForceAddAgent = true;
            }else
            {
                // The stored identifier is written into agentInfo before Load, so the loaded
                // information is keyed to the stored agent.
                agentInfo.AgentIdentifier = agent.AgentIdentifier;

                //Load the information of the agent in the POCO
                adapterFactory.GetManagerAdapter(agentInfo, daoContext.Transaction)
                    .Load(agent, agentInfo);

                //If it's a removed agent
                if (agent.Removed && agent.EnrollementState != EnrollementState.Dismissed)
                {
                    agent.Removed = false;
                }

                // An agent without an API key gets a new key record bound to its identifier.
                if (agent.ApiKey == null)
                {
                    agent.ApiKey = new DeviceApiKeyPoco
                    {
                        AgentIdentifier = agent.AgentIdentifier
                    };
                }

                // A fresh key from CreateApiKey(32) is stored as HashKey and returned on every
                // hello, so each hello replaces the previous key.
                result.ApiKey = agent.ApiKey.HashKey = Utils.CreateApiKey(32);

                // Saved before the private hello, which continues changing the same agent in the
                // same transaction.
                daoAgent.Update(agent);

                // The private overload's result controls three things: the HelloOk call, whether
                // groups and licenses are refreshed in NotifyAgentSayHello, and whether the
                // identifier is returned.
                var dao = AgentSayHello(daoContext.Transaction, agent, agentInfo);
                if (dao)
                {
                    //If there's an update, then we update the reference because it could sneak through the cracks if there's a reset of agent
                    //(Example, is new agent, but has previous agent identifier that is already present in database)
                    UpdateEngineManager.HelloOk(agent, daoContext);
                }

                // The commit comes before NotifyAgentSayHello, so handlers attached to
                // TransactionCommitted (the MQTT hello timeout) run before the notification's
                // policy commands are published.
                daoContext.Transaction.Commit();
                NotifyAgentSayHello(daoContext.Transaction, agent, dao);
                if (dao)
                {
                    result.AgentIdentifier = agentIdentifier;
                }
            }
            // JwtSecret is read from the "manager_id" setting on every path, including when the
            // agent is unknown.
            result.JwtSecret = ConfigurationBase.GetConfig("manager_id");
            return result;
        }

        /// <summary>
        /// This method contains the processing to do when an agent is saying hello and is a new agent.
        /// </summary>
        /// <param name="transaction">Database connection.</param>
        /// <param name="agent">Enrolled Agent.</param>
        /// <param name="agentInfo">General Information.</param>
        /// <returns></returns>
        private bool AgentSayHello(DaoTransaction transaction, AgentPoco agent, AgentInfo agentInfo, IList<object> helloData = null)
        {
            // Write filtering always wins: WriteFilterState true gives false. Otherwise either
            // flag is enough; for example, agentInfo false and agent.IsInPersistanceFuture true
            // gives true.
            agentInfo.IsInPersistance = !agentInfo.WriteFilterState && (agentInfo.IsInPersistance || agent.IsInPersistanceFuture);
            // A persistent agent only gets the write-filter flag, the persistence flag, its
            // version and an optional pulse delay, and it is neither registered nor parsed.
            if (agentInfo.IsInPersistance)
            {
                agent.WriteFilterState = false;
                agent.IsInPersistance = true;
                agent.DeviceAgentVersion = agentInfo.DeviceAgentVersion;

                // The pulse delay changes only when helloData holds an export configuration with
                // an agent configuration command; otherwise the stored value is kept.
                UpdatePulseDelayFromObjects(agent, helloData);
            }
            else if (globalCommon != null)
            {
                globalCommon.AddAgent(agentInfo);

                // The parse result is ignored; a partly parsed agent is still updated.
                ParseAgentInformation(transaction, agent, agentInfo, helloData);

                //Update agent automatic pulse => because we reced pulse even when we aren't connected, so the calculation algorithm isn't correct
                UpdateAutomaticAgentPulse(agent);
            }

            // A MqttNotAvailableException raised inside the try sends the agent through
            // UpdateAgent with null, which leaves its stored MqttConnected flag unchanged.
            try
            {
                var mqttEngine = MqttEngine.GetInstance();
                // Passing true marks the agent as MQTT-connected. A false result, for example from
                // an aborted agent or a waiting one without a free seat, returns false before any
                // timeout is scheduled.
                if (!UpdateAgent(transaction, agent, true))
                {
                    return false;
                }

                // The MQTT hello timeout is started only after the commit, so it works against the
                // persisted agent state.
                transaction.TransactionCommitted += delegate ()
                {
                    mqttEngine.StartHelloMqttTimeout(agent.AgentIdentifier);
                };

                return true;
            }
            catch (MqttNotAvailableException)
            {
                return UpdateAgent(transaction, agent, null);
            }
        }

        /// <summary>
        /// This method contains the processing to do when an agent is saying hello.
        /// </summary>
        /// <param name="agentIdentifier"></param>
        /// <param name="agentInfo"></param>
        /// <param name="objects"></param>
        /// <returns></returns>
        public virtual HelloResult AgentSayHello(DaoTransaction transaction, Guid agentIdentifier, AgentInfo agentInfo, IList<object> objects)
        {
            bool p2pStatus = false;
            DaoManagerConfiguration.GetConfig<bool>("FileTransfer.P2P.Status", out p2pStatus, value => false);
            int p2pPort = 0;
            DaoManagerConfiguration.GetConfig<int>("FileTransfer.P2P.Port", out p2pPort, value => 13500);

            // Unlike the other overload, this result never sets AgentIdentifier, and
            // PulseFrequency is filled in only when agentInfo is present.
            var result = new HelloResult
            {
                IsSucceed = false,
                MqttAuthority = string.Empty,
                MqttAuthorityMqtts = string.Empty,
                MqttManagerId = string.Empty,
                MqttCredentials = null,
                P2PConfig = $"{p2pStatus};{p2pPort}"
            };
            try
            {
                MqttInfo mqttInfo = MqttEngine.GetMqttInfo();
                result.MqttAuthority = mqttInfo.WssEndPoint;
                result.MqttAuthorityMqtts = mqttInfo.SslEndPoint;
                result.MqttManagerId = mqttInfo.MqttRootTopicForAgents;
                result.MqttCredentials = mqttInfo.GetCredentials(agentInfo);
            }
            catch (MqttNotAvailableException)
            {
                _logger.Debug($"MQTT is not available => unable to give MQTT info to agent {agentInfo?.AgentIdentifier}");
            }

            // When either the factory or the transaction is null, no database work is done and the
            // result only carries the MQTT and P2P data, IsSucceed false and the JWT secret.
            if (daoFactory != null && transaction != null)
            {
                transaction.Begin(false);

                if (!EnlistmentManager.UpToDateConfiguration)
                {
                    daoFactory.CreateDaoManagerConfiguration(transaction).SaveCurrentConfiguration();
                    EnlistmentManager.UpToDateConfiguration = true;
                }

                // The lookup uses the hello's identifier first; the fallback below uses the
                // identifier the agent reports in agentInfo.
                var daoAgent = daoFactory.CreateDaoAgent(transaction);
                var agent = daoAgent.Get(agentIdentifier);
                if (agentInfo != null)
                {

                    // Changement de numéro d'agent
                    // (dans cas indémentiel où l'agent a du reset son GUID de manière impromptu 
                    // dans des termes moins techniques : agent fait hello avec son nouveau GUID, mais on l'a déjà enrolé comme depuis longtemps,
                    // on va le promouvoir à son nouveau GUID (qu'il croit actuel vu qu'il a reset le bidule), 
                    // du coup il envoie immédiatement un hello avec son ancien GUID depuis le service
                    if (agent == null)
                    {
                        // The re-keying happens on the in-memory agent; it is written by the later
                        // SaveOrUpdate or UpdateAgent calls.
                        agent = daoAgent.Get(agentInfo.AgentIdentifier);
                        if (agent != null)
                        {
                            // si on connait l'agent Identifer, c'est qu'on l'a déjà
                            agent.AgentIdentifier = agentIdentifier;
                        }
                    }

                    _logger.Debug("Agent with AgentIdentifier {0} was found : {1}", agentIdentifier, agent != null);
                    AgentIdentity agentIdentity = agentInfo.AgentIdentity;
                    // The pulse frequency depends on the agent's reported version, so an older
                    // agent can get a different frequency.
                    result.PulseFrequency = ConfigurationManager.GetPulseFrequency(agentInfo.DeviceAgentVersion);

                    // This may align the saved hash with the generated hash, so the mismatch check
                    // below lets a one-MAC-difference agent through as known.
                    UpdateSavedHashFromExistingAgentWithOneMacDifference(daoAgent, agent, agentIdentity);
                    _logger.Debug("Agent is Schyzophrenic => {0}", agentIdentity != null && agentIdentity.GeneratedHash != agentIdentity.SavedHash);

                    // A hash mismatch or an unknown agent leads to enlistment. The agent is then
                    // reloaded under agentInfo.AgentIdentifier and may still be null; this branch
                    // skips the Load and SaveOrUpdate below.
                    if ((agentIdentity != null && agentIdentity.GeneratedHash != agentIdentity.SavedHash) || agent == null)
                    {
                        result.IsSucceed = enlistmentManager.EnlistAgent(agentInfo, transaction, false);
                        agent = daoAgent.Get(agentInfo.AgentIdentifier);
                    }
                    else if (agentIdentity != null)
                    {
                        // When the identity still carries the stored agent's identifier, the agent
                        // receives a new Guid and loses its previous identifier. It is then
                        // checked against agents with the same generated hash and machine name.
                        if (agentIdentity.AgentIdentifier == agent.AgentIdentifier)
                        {
                            _logger.Debug("Old agent found in database, generate new AgentIdentifier");
                            agent.AgentIdentifier = Guid.NewGuid();
                            agent.PreviousAgentIdentifier = Guid.Empty;

                            // We check if there is an agent with the same generated hash
                            DuplicationReason conflictingReason = default;
                            var conflictingAgent = daoAgent.GetConflictingAgent(agentIdentity.GeneratedHash, out conflictingReason, agentInfo.MachineName);
                            if (conflictingAgent != null)
                            {
                                _logger.Debug("Conflicting agent found : {0}", conflictingAgent.AgentIdentifier);

                                // The callback receives the conflict reason and both machine
                                // names. If the resolver invokes it, the agent takes the
                                // conflicting agent's generated hash as its saved hash and becomes
                                // Aborted. ReenrollAgent then returns false, and after the commit
                                // only a warning is logged instead of a notification.
                                ManagerCommon.AgentConflictResolver(conflictingReason, agentInfo.MachineName, conflictingAgent.MachineName, () =>
                                {
                                    agent.SavedHash = conflictingAgent.GeneratedHash;
                                    agent.DuplicationReason = conflictingReason;
                                    agent.EnrollementState = EnrollementState.Aborted;
                                });
                            }
                            else
                            {
                                _logger.Debug("Conflicting agent not found");
                                agent.SavedHash = agentInfo.AgentIdentity.SavedHash;
                            }

                            daoAgent.Update(agent);
                        }
                        // We set the enrollment state as new device for removed device with same generated hash
                        else if (!string.IsNullOrWhiteSpace(agentIdentity.SavedHash))
                        {
                            var removedAgentsWithSameGeneratedHash = daoAgent.FindAllBySavedHash(agentIdentity.SavedHash);
                            if (removedAgentsWithSameGeneratedHash != null)
                            {
                                foreach (var removedAgentWithSameGeneratedHash in removedAgentsWithSameGeneratedHash)
                                {
                                    if (removedAgentWithSameGeneratedHash.EnrollementState == EnrollementState.Aborted)
                                    {
                                        var currentDuplicationReason = ManagerCommon.GuessDuplicationReason(removedAgentWithSameGeneratedHash.GeneratedHash, agent.GeneratedHash, false);
                                        // HasFlag is true whenever that bit is set, even if other
                                        // duplication flags are set as well.
                                        if (currentDuplicationReason.HasFlag(DuplicationReason.GeneratedHashIByte33_32_21))
                                        {
                                            daoAgent.SetAsNewDevice(removedAgentWithSameGeneratedHash);
                                        }
                                    }
                                }
                            }
                        }

                        // Runs for both inner branches, so agentInfo carries the agent's current
                        // identifier (possibly the new Guid) when it is loaded.
                        agentInfo.AgentIdentifier = agent.AgentIdentifier;
                        //Load the information of the agent in the POCO
                        adapterFactory.GetManagerAdapter(agentInfo, transaction)
                            .Load(agent, agentInfo);

                        //If it's a removed agent
                        if (agent.Removed && agent.EnrollementState != EnrollementState.Dismissed)
                        {
                            agent.Removed = false;
                        }

                        // SaveOrUpdate persists whatever the branches changed, including a new
                        // identifier.
                        daoAgent.SaveOrUpdate(agent);
                    }
                }

                //Update the agent without an identifier
                if (agent != null && agentInfo != null)
                {
                    result.IsSucceed = AgentSayHello(transaction, agent, agentInfo, objects);
                }

                // The commit always runs once the transaction has begun, even when no agent was
                // found.
                transaction.Commit();
                // Non-aborted agents are notified and EndOfSchizophrenia is set. Aborted agents
                // only refresh the devices overview and log a warning, and an unknown agent only
                // logs.
                if (agent != null && agent.EnrollementState != EnrollementState.Aborted)
                {
                    // On ne notifie pas si on on a toujours un GUID différent de l'original par ce qu'on considère qu'on l'on n'a pas le choix par force
                    NotifyAgentSayHello(transaction, agent, result.IsSucceed);
                    // ça veut dire que 'lon a plus de problème de GUID
                    result.EndOfSchizophrenia = true;
                }
                else if (agent != null)
                {
                    _asyncEngine.RefreshDevicesOverview();

                    //Need to put a log message that the agent is yet present in the database.
                    //Agent with the same id in database =>
                    _logger.Warn("Hello, No agent enrollable found for {0}. Please remove conflict on it !!", agentIdentifier);
                }
                else
                {
                    //Need to put a log message that the agent is yet present in the database.
                    //Agent with the same id in database =>
                    _logger.Warn("Hello, No agent found for {0}. Please Enroll it !!", agentIdentifier);
                }
            }
            result.JwtSecret = ConfigurationBase.GetConfig("manager_id");
            return result;
        }

        private void UpdateAutomaticAgentPulse(AgentPoco agent)
        {
            // Update agent automatic pulse => because we reced pulse even when we aren't connected, so the calculation algorithm isn't correct
            if (!string.IsNullOrEmpty(agent.DeviceAgentVersion) && System.Version.TryParse(agent.DeviceAgentVersion, out var version) && version != null && version.CompareTo(new Version(2, 6, 1, 0)) >= 0)
            {
                int pulseFrequency = 0;
                // agentPulse is automatic ?
                if (!DaoManagerConfiguration.GetConfig<int>("pulse_frequency", out pulseFrequency, value => 300))
                {
                    _logger.Error("Hello, PULSE_FREQUENCY is not an integer, Agent pulse calculation is starting");
                    // Non, alors on met à jour, (la config est désormais à jour suite à l'appel à daoFactory.CreateDaoManagerConfiguration(transaction).SaveCurrentConfiguration();
                    agent.PulseDelay = EnlistmentManager.LastComputedPulseFrequency;
                    _logger.Info("Hello, New AgentPulse : {0}", agent.PulseDelay);
                    return;
                }
                agent.PulseDelay = pulseFrequency;
            }
        }

        /// <summary>
        /// Returns true only when a delay was assigned; the caller ignores the result.
        /// SingleOrDefault throws if the list holds more than one export configuration, or a
        /// configuration holds more than one agent configuration command.
        /// </summary>
        private bool UpdatePulseDelayFromObjects(AgentPoco agent, IList<object> objects)
        {
            bool success = false;

            if (agent != null && objects != null)
            {
                ExportConfigurationModel exportConfiguration = (objects.SingleOrDefault(o => o is ExportConfigurationModel) as ExportConfigurationModel); 
                if (exportConfiguration != null && exportConfiguration.Commands != null)
                {
                    var agentConfigurationCommand = (exportConfiguration.Commands.SingleOrDefault(o => o is AgentConfigurationCommand) as AgentConfigurationCommand);
                    if (agentConfigurationCommand != null && agentConfigurationCommand.Model != null)
                    {
                        agent.PulseDelay = agentConfigurationCommand.Model.PulseDelay;
                        success = true;
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// The same parser handles agentInfo and then every extra object, and all of them are
        /// attempted even after a failure. With info parsed and one of three objects failing, the
        /// result is false, but the other two objects are still applied to the agent.
        /// </summary>
        private bool ParseAgentInformation(DaoTransaction transaction, AgentPoco agent, AgentInfo agentInfo, IList<object> objects)
        {
            bool allParsed = false;
            var wrapperParser = adapterFactory.GetManagerAdapter(agentInfo, transaction)
                        .Parser;
            allParsed = wrapperParser.Parse(agent, agentInfo);

            if (objects != null)
            {
                foreach (var obj in objects)
                {
                    if (!wrapperParser.Parse(agent, obj))
                    {
                        allParsed = false;
                    }
                }
            }
            return allParsed;
        }

        #region Private methods
        /// <summary>
        /// The monitor Hello event is always raised, but policies run only for enrolled agents, on
        /// a clone so the triggers cannot change the live agent. Policy commands are published in
        /// the caller's transaction, which has already been committed.
        /// </summary>
        private void NotifyAgentSayHello(DaoTransaction transaction, AgentPoco agent, bool doUpdate)
        {
            managerMonitorEvent.DoEvent(ManagerMonitorEvent.Hello, this, agent);

            if (agent.EnrollementState == EnrollementState.Enrolled)
            {
                var triggerData = new AgentHelloTriggerData
                {
                    Agent = agent.Clone()
                };

                CommandPoco[] commands = AutomaticPoliciesEngine.PerformTriggerData(transaction, triggerData);
                if (commands != null)
                {
                    Publisher.PublishPoliciesCommands(transaction, commands);
                }
            }
            _asyncEngine.RefreshDevicesList();
            _asyncEngine.RefreshDevicesOverview();
            // Groups and licenses are refreshed only when the hello's update succeeded; the device
            // list and overview are always refreshed.
            if (doUpdate)
            {
                _asyncEngine.RefreshGroups();
                _asyncEngine.UpdateLicenses();
            }
            _logger.Info("Hello from {0} ({1})", agent.AgentUrl, agent.AgentIdentifier);

            //Force synchronization
            Uri uri;
            if (agent.SynchronisationEnabled && Uri.TryCreate(agent.AgentUrl, UriKind.Absolute, out uri))
            {
                CommunicationUtils.Synchronization(string.Format("http://{0}:{1}", uri.Host, agent.SynchronisationPort), false, false);
            }
        }

        /// <summary>
        /// Looks up the key "&lt;PluginAgentName&gt;CommandName", for example "FooCommandName".
        /// Without that key, the name is the generic "PluginCommand" text followed by the model
        /// name, and only this fallback gets a new WebGuid.
        /// </summary>
        private void SetPluginCommandName(PluginCommand pluginCommand)
        {
            string command = $"{pluginCommand.Model.PluginAgentName}CommandName";
            if (Localization.Instance.Contains(command))
            {
                pluginCommand.CommandName = Localization.Instance[command];
            }
            else
            {
                pluginCommand.CommandName = $"{Localization.Instance["PluginCommand"]} {pluginCommand.Model.Name}";
                pluginCommand.WebGuid = Guid.NewGuid();
            }
        }

        /// <summary>
        /// Uses its own transaction rather than a caller's. Any exception is logged and the empty
        /// list is returned, so callers always receive a list.
        /// </summary>
        private IList<CommandPoco> GetRefreshInventoryPluginsCommand()
        {
            IList<CommandPoco> commands = new List<CommandPoco>();
            try
            {
                var transaction = daoFactory.CreateDaoTransaction();
                var plugins = daoFactory.CreateDaoPlugin(transaction).GetAllEnabled();
                commands = PluginsManager.Instance.GetInventoryPluginsCommand(plugins);
                transaction.CloseSession();
            }
            catch (Exception ex)
            {
                _logger.Warn("Unable to retrieve the plugin command for inventory.", ex);
            }
            return commands;
        }
        #endregion

        /// <summary>
        /// Update a agent in database with updated informations
        /// </summary>
        /// <param name="transaction">Database connection.</param>
        /// <param name="agent">Agent to update.</param>
        /// <returns></returns>
        public bool UpdateAgent(DaoTransaction transaction, AgentPoco agent, bool? isMqttConnected)
        {
            // The result is only ReenrollAgent's; the later steps run regardless of the enrollment
            // outcome.
            bool result = false;
            if (transaction != null && agent != null)
            {
                // Re-enrollment goes first, so the command cancellation and pulse record below see
                // the new enrollment state.
                result = ReenrollAgent(transaction, agent);

                agent.BlockingCommand = null;

                ChangeReceivedCommandsState(transaction, agent);
                // The agent's own PulseDelay is recorded; a null MQTT flag keeps the stored
                // connection flag.
                UpdateLastPulse(transaction, agent, agent.PulseDelay, isMqttConnected);

                // These last in-memory changes come after ReenrollAgent's SaveOrUpdate.
                agent.LastAgentInfo = DateTime.Now;
            }
            return result;
        }

        /// <summary>
        /// Put an agent in enrollment state = enrolled.
        /// </summary>
        /// <param name="agent">The agent to enroll</param>
        public virtual bool ReenrollAgent(DaoTransaction transaction, AgentPoco agent)
        {
            bool result = false;
            _logger.Debug("Begin ReenrollAgent");
            if (transaction != null && agent != null)
            {
                DaoAgent daoAgent = daoFactory.CreateDaoAgent(transaction);
                // New agents are enlisted, waiting agents are enrolled when seats allow, enrolled
                // and dismissed agents succeed unchanged, and aborted agents fail. Unsupported
                // states are logged and also return false.
                switch (agent.EnrollementState)
                {
                    case EnrollementState.New:
                        if (enlistmentManager != null)
                        {
                            result = enlistmentManager.EnlistAgent(agent, transaction, true);
                        }
                        break;

                    case EnrollementState.WaitingEnrollment:
                        // Zero available seats still passes the >= 0 test. The agent must also
                        // still be marked as waiting in the database for the enrolled trigger to
                        // run and the state to change.
                        if (_licenseManager?.GetAvailableSeatsQuantity(transaction) >= 0 && daoAgent.IsWaitingEnrollment(agent.AgentIdentifier))
                        {
                            var triggerData = new AgentEnrolledTriggerData
                            {
                                Agent = agent.Clone()
                            };

                            CommandPoco[] commands = AutomaticPoliciesEngine.PerformTriggerData(transaction, triggerData);
                            if (commands != null)
                            {
                                Publisher.PublishPoliciesCommands(transaction, commands);
                            }

                            agent.EnrollementState = EnrollementState.Enrolled;
                            agent.EnrollementDate = DateTime.Now;
                            result = true;
                        }
                        else
                        {
                            // Without a seat, the agent falls back to New, so a later hello goes
                            // through EnlistAgent again.
                            agent.EnrollementState = EnrollementState.New;
                        }
                        // The Enrolled monitor event fires whether or not the enrollment
                        // succeeded.
                        managerMonitorEvent.DoEvent(ManagerMonitorEvent.Enrolled, transaction, agent);
                        break;

                    case EnrollementState.Enrolled:
                        //DO Nothing
                        result = true;
                        break;

                    case EnrollementState.Dismissed:
                        //Just update the agent
                        result = true;
                        break;

                    case EnrollementState.Aborted:
                        result = false;
                        break;

                    default:
                        _logger.Debug("{0} is not supported", Enum.GetName(typeof(EnrollementState), agent.EnrollementState));
                        break;
                }
                // The agent is saved for every state, including the unsupported ones.
                daoAgent.SaveOrUpdate(agent);
            }
            else
            {
                _logger.Error("Transaction is null : {0} - Agent is null : {1}", transaction == null, agent == null);
            }
            _logger.Debug("End ReenrollAgent");
            return result;
        }

        /// <summary>
        /// Updates the agent's last-pulse row, or creates one. MqttConnected changes only when a
        /// value is passed, so a new row created with null keeps the type's default.
        /// </summary>
        public void UpdateLastPulse(DaoTransaction transaction, AgentPoco agent, int pulseFrequency, bool? isMqttConnected)
        {
            if (agent != null)
            {
                var daoLastPulse = daoFactory.CreateDaoLastPulse(transaction);
                LastPulsePoco lastPulsePoco = daoLastPulse.Get(agent);
                if (lastPulsePoco != null)
                {
                    lastPulsePoco.PulseDelay = pulseFrequency;
                    lastPulsePoco.LastPulse = DateTime.Now;
                    lastPulsePoco.IsOnline = true;
                    if(isMqttConnected!=null)
                    {
                        lastPulsePoco.MqttConnected = isMqttConnected.Value;
                    }
                    daoLastPulse.Update(lastPulsePoco);
                }
                else
                {
                    lastPulsePoco = new LastPulsePoco
                    {
                        agent_Id = agent.Id,
                        PulseDelay = pulseFrequency,
                        LastPulse = DateTime.Now,
                        IsOnline = true
                    };
                    if (isMqttConnected != null)
                    {
                        lastPulsePoco.MqttConnected = isMqttConnected.Value;
                    }
                    daoLastPulse.Save(lastPulsePoco);
                }

                var daoAgentPulse = daoFactory.CreateDaoAgentPulse(transaction);
                // The agent-to-pulse link is created only once; later pulses update the linked
                // last-pulse row in place.
                if (!daoAgentPulse.Exists(agent))
                {
                    var agentPulse = new AgentPulsePoco
                    {
                        Agent = agent,
                        PulseInfo = lastPulsePoco
                    };

                    daoAgentPulse.Save(agentPulse);
                }
            }
        }

        /// <summary>
        /// Change state of received commands to canceled
        /// </summary>
        /// <param name="transaction">Database connection.</param>
        /// <param name="agent">The agent source.</param>
        private void ChangeReceivedCommandsState(DaoTransaction transaction, AgentPoco agent)
        {
            // stoppage des tâches en attente
            // actuellement sauf pour EWF
            if (agent.WriteFilterState && agent.WriteFilterType == "EWF")
                return;

            // Only responses still in the Received state are cancelled; when there are none, the
            // method returns before creating a task engine.
            DaoCommandResponse daoCommandResponse = daoFactory.CreateDaoCommandResponse(transaction);
            var commandsToCancel = daoCommandResponse.GetAllFromAgent(agent, ResponseState.Received);
            if (commandsToCancel == null || commandsToCancel.Count == 0)
            {
                return;
            }
            TaskProcessEngine taskProcessEngine = new TaskProcessEngine();
            foreach (CommandResponsePoco commandResponse in commandsToCancel)
            {
                commandResponse.ResponseState = ResponseState.CanceledByManager;
                commandResponse.DateStop = DateTime.Now;
                // Each cancelled response gets a stop time and a fixed result code, is saved, and
                // has its task assignment updated through TaskProcessEngine.
                commandResponse.Result = new CommandResponseResult(50333440);
                daoCommandResponse.Update(commandResponse);

                taskProcessEngine.UpdateTaskAssigned(transaction, commandResponse);

                // The count is lowered only when above 1, and this happens after the response has
                // already been updated.
                if (commandResponse.Count > 1)
                {
                    commandResponse.Count--;
                }

                // If processing a response left the transaction inactive, it is begun again, so
                // the next response and the caller's remaining steps still run inside a
                // transaction.
                if (!transaction.IsActive)
                {
                    transaction.Begin(false);
                }
            }
        }

        /// <summary>
        /// This affects every method that builds DAOs from the factory, but not the IDaoContext
        /// overloads, which create their DAOs from the context.
        /// </summary>
        public void SetDaoFactory(DaoFactory factory)
        {
            daoFactory = factory;
        }

        /// <summary>
        /// The adapter factory supplies both the Load adapter and the parser used by the hello
        /// paths.
        /// </summary>
        public void SetAdapterFactory(IWrapperAdapterFactory adapterFactory)
        {
            this.adapterFactory = adapterFactory;
        }

        /// <summary>
        /// A null manager makes New agents fail re-enrollment, but the hello overloads call it
        /// without a null check.
        /// </summary>
        public void SetEnlistmentManager(EnlistmentManager enlistmentManager)
        {
            this.enlistmentManager = enlistmentManager;
        }

        /// <summary>
        /// A null license manager makes every waiting agent fall back to New.
        /// </summary>
        public void SetLicenseManager(ILicenseManager licenseManager)
        {
            _licenseManager = licenseManager;
        }

        #endregion
    }
}
