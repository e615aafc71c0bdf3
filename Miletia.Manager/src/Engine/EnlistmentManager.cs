/*
 * Handles discovering, enlisting and unlisting device agents, and works out the pulse frequencies
 * they are told to use. Discovery sends a binary-serialized Enlistment record over UDP to a
 * broadcast address, a single host or an IP range. An incoming AgentInfo is matched to a stored
 * agent by identity hash, by MAC addresses or by identifier. Every enlist path then runs
 * SaveAgentInfoAndGetEnlistAgentResult, which opens the transaction, loads the agent through the
 * adapter and calls EnlistAgent to set the enrollment state and save the agent and pulse records.
 * A static timer recomputes pulse frequencies every minute into static fields, and a static list
 * holds agents picked for enrollment; both are shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Common.Enlistment;
using Miletia.Common.Utils;
using Miletia.Common.Web;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Dao. Models.Licenses;
using Miletia.Dao;
using System.Threading;
using Miletia.ManagerMqtt;
using Miletia.LicenseEngine;
using Miletia.Common.Logging;

using Miletia.Common.Manager;

using Miletia.Common.Agent;
using Miletia.Dao.Repository.WebManager;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Tasks;
using Miletia.Web.Server.Administration;
using Utils = Miletia.Common.Utils.Utils;
using Miletia.Dao.Wrapper;
using Miletia.Dao.Repository.Identity;
using Miletia.Manager.Common.Domain.Identity;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.VncSecureEngine;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Manager.AutomaticPolicies;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Utils;
using Miletia.Manager.Common.Domain.Common;
using Miletia.BaseConfiguration;
using Miletia.SchedulingEngine;
using Miletia.Async;
using Miletia.Common.Serialization;

namespace Miletia.Manager.Engine
{
	/// <summary>
	/// Instance methods rely on the dependencies set by the GlobalCommon constructor or the Set
	/// methods. After the parameterless constructor daoFactory is null, so the enlist paths save
	/// nothing and return false.
	/// </summary>
	public class EnlistmentManager
	{
		#region Private and Protected Members

		/// <summary>
		/// Shared by every instance. The property below creates it lazily, and EnlistAgent treats
		/// an entry in state EnrollementInProgress as a selection for enrollment.
		/// </summary>
		private static List<AgentPoco> _agentAvailableForEnrollment;

		private GlobalCommon globalCommon;
		private int enlistmentPort;
		private DaoFactory daoFactory;
		private IWrapperDaoManagerConfiguration daoManagerConfiguration;
		private IWrapperAdapterFactory adapterFactory;
		private IServer server;
		private ILicenseManager _licenseManager;
		private readonly AsyncRequestEngine _asyncEngine;
		#endregion

		#region Public Members

		/// <summary>
		/// Used only to guard the one-time creation of the list in AgentAvailableForEnrollement.
		/// </summary>
		private static readonly object _agentAvailableForEnrollmentLocker = new object();
		public static bool UpToDateConfiguration = false;

		#endregion

		#region Properties
		/// <summary>
		/// Never returns null. The first caller creates an empty list and later callers get that
		/// same instance.
		/// </summary>
		public static List<AgentPoco> AgentAvailableForEnrollement
		{
			get
			{
				// This first check avoids taking the lock once the list exists. The second check
				// inside the lock stops two threads that both saw null from each creating a list.
				if (EnlistmentManager._agentAvailableForEnrollment == null)
				{
					lock (_agentAvailableForEnrollmentLocker)
					{
						if (EnlistmentManager._agentAvailableForEnrollment == null)
						{
							EnlistmentManager._agentAvailableForEnrollment = new List<AgentPoco>();
						}
					}
				}

				return _agentAvailableForEnrollment;
			}
		}		

		/// <summary>
		/// Reads the enroll_port setting once and caches it in enlistmentPort. Zero means "not
		/// loaded yet".
		/// </summary>
		private int EnlistmentPort
		{
			get
			{
				if (this.enlistmentPort == 0)
				{
					string value = DaoManagerConfiguration.GetConfig("enroll_port");

					// Convert.ToInt32 turns a null string into 0, so a missing setting is not
					// cached and is read again on the next access. A non-numeric value throws
					// FormatException.
					this.enlistmentPort = Convert.ToInt32(value);
				}

				return this.enlistmentPort;
			}
		}
		#endregion

		#region Constructor
		/// <summary>
		/// Takes only the async engine instance. All other dependencies stay null until the Set
		/// methods provide them.
		/// </summary>
		public EnlistmentManager()
		{
			_asyncEngine = AsyncRequestEngine.Instance;
		}

		/// <summary>
		/// A null globalCommon leaves the licence manager null. SetLicenseManager must supply one
		/// before EnlistAgent handles an agent that is neither Enrolled nor DuplicationInConflict,
		/// because that branch asks it for the available seat count.
		/// </summary>
		public EnlistmentManager(GlobalCommon globalCommon) : this()
		{
			this.globalCommon = globalCommon;

			daoFactory = new DaoFactory();
			daoManagerConfiguration = new WrapperDaoManagerConfiguration();
			adapterFactory = new WrapperAdapterFactory();

			server = ServerAdministration.GetServerAdministration();
			_licenseManager = globalCommon?.GetEngine<LicenseManager>();
		}
		#endregion

		#region Public Methods

		/// <summary>
		/// Sends the enlistment datagram to the limited broadcast address on the configured enroll
		/// port.
		/// </summary>
		public void Discover()
		{
			byte[] buffer = this.CreateDatagram();

			this.SendDatagram(System.Net.IPAddress.Broadcast, buffer);
		}

		/// <summary>
		/// A port of 0 means the configured enroll port. Any exception from name resolution or
		/// sending ends the call quietly, so the caller gets no result either way.
		/// </summary>
		public void Discover(string host, int port = 0)
		{
			byte[] buffer = this.CreateDatagram();

			try
			{
				// Only the first address returned for the host is tried.
				System.Net.IPAddress ip = System.Net.Dns.GetHostAddresses(host)[0];
				this.SendDatagram(ip, buffer, port);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// IPAddress.Parse throws FormatException on input that is not an address, before anything
		/// is sent.
		/// </summary>
		public void Discover(string from, string to)
		{
			System.Net.IPAddress addrFrom = System.Net.IPAddress.Parse(from);
			System.Net.IPAddress addrTo = System.Net.IPAddress.Parse(to);

			// The datagram is built once, so every address in the range receives the same payload,
			// including the single Guid that GetEnlistmentObject generates for it.
			byte[] buffer = this.CreateDatagram();

			foreach (System.Net.IPAddress currentIP in NetworkTools.GetIPRange(addrFrom, addrTo))
			{
				this.SendDatagram(currentIP, buffer);
			}
		}

		/// <summary>
		/// Reads enroll_auto on every call. bool.TryParse leaves the flag false when the setting is
		/// missing or is anything other than a true/false string.
		/// </summary>
		public virtual bool EnlistAgent(AgentPoco agent, DaoTransaction transaction, bool autoAddAgent)
		{
			if (daoManagerConfiguration == null)
			{
				daoManagerConfiguration = new WrapperDaoManagerConfiguration();
			}
			
			bool.TryParse(daoManagerConfiguration.GetConfig("enroll_auto"), out bool isAutoEnrollEnabled);

			return this.EnlistAgent(agent, transaction, isAutoEnrollEnabled, autoAddAgent);
		}

		/// <summary>
		/// Decides the enrollment state and saves the agent, its last-pulse record and its pulse
		/// link. It returns true when the agent ends as EnrollementInProgress or Enrolled. An agent
		/// already in DuplicationInConflict is still saved, but returns false.
		/// </summary>
		public bool EnlistAgent(AgentPoco agent, DaoTransaction transaction, bool autoenroll, bool autoAddAgent)
		{
			bool doAutoEnroll = false;
			bool isAgentNull = agent == null;
			bool isTransactionNull = transaction == null;
			bool isDaoFactoryNull = daoFactory == null;

			// If any of the three is missing, nothing is saved and the result is false.
			if (!isAgentNull && !isTransactionNull && !isDaoFactoryNull)
			{
				Logger.GetLogger().Info("Enlist the agent {0}", agent.AgentIdentifier);

				DaoAgent daoAgent = daoFactory.CreateDaoAgent(transaction);
				DaoLastPulse daoAgentLastPulse = daoFactory.CreateDaoLastPulse(transaction);
				DaoAgentPulse daoAgentPulse = daoFactory.CreateDaoAgentPulse(transaction);

				// Agents already Enrolled or in conflict keep their state. Every other agent is
				// reset to Unenrolled below and promoted only if the seat, identity and
				// write-filter checks allow it.
				if (agent.EnrollementState != EnrollementState.DuplicationInConflict && agent.EnrollementState != EnrollementState.Enrolled)
				{
					// With 0 available seats the promotion block is skipped, so the agent stays
					// Unenrolled even when autoenroll is true.
					int availableSeatsQuantity = _licenseManager.GetAvailableSeatsQuantity(transaction);
					Logger.GetLogger(this).Debug("Number of available seats : {0}", availableSeatsQuantity);

					agent.EnrollementState = EnrollementState.Unenrolled;
					agent.Removed = false;

					DaoAgentIdentity daoAgentIdentity = daoFactory.CreateDaoAgentIdentity(transaction);
					AgentIdentityPoco agentIdentityPoco = daoAgentIdentity.Get(agent.AgentIdentifier);

					// A stored identity record for this agent is brought back as enrolled and not
					// removed before the state is decided.
					if (agentIdentityPoco != null)
					{
						agentIdentityPoco.Unenrolled = false;
						agentIdentityPoco.Removed = false;
						daoAgentIdentity.Update(agentIdentityPoco);
					}

					// An identity record flagged Failure blocks promotion. A missing record does
					// not.
					bool agentIdentitySearchFailure = agentIdentityPoco != null && agentIdentityPoco.Failure;

					// Promotion happens in one of two ways: the auto-enroll setting is on, or the
					// agent sits in the shared list as EnrollementInProgress while autoAddAgent is
					// false.
					if (!agentIdentitySearchFailure && availableSeatsQuantity > 0)
					{
						Logger.GetLogger(this).Debug("Auto enroll : {0}", autoenroll);

						if (autoenroll == true)
						{
							agent.EnrollementState = EnrollementState.EnrollementInProgress;
						}

						bool agentSelectedForEnrollment = AgentAvailableForEnrollement != null && AgentAvailableForEnrollement.Any(x => x.AgentIdentifier == agent.AgentIdentifier && x.EnrollementState == EnrollementState.EnrollementInProgress);
						Logger.GetLogger(this).Debug("Agent selected for enrollment : {0}", agentSelectedForEnrollment);

						Logger.GetLogger(this).Debug("Auto add agent : {0}", autoAddAgent);

						// Removing the entry makes a selection from the shared list count for one
						// enlistment only. A later enlistment of the same agent needs a new
						// selection.
						if (agentSelectedForEnrollment && autoAddAgent == false)
						{
							agent.EnrollementState = EnrollementState.EnrollementInProgress;
							AgentAvailableForEnrollement.RemoveAll(x => x.AgentIdentifier == agent.AgentIdentifier);
						}
					}

					// A null WriteFilterType counts as no EWF.
					bool hasEWF = agent.WriteFilterType != null && agent.WriteFilterType == "EWF";

                    Logger.GetLogger(this).Debug("Agent has EWF enabled : {0}", hasEWF);

                    // When autoAddAgent is false, an EWF agent is forced back to Unenrolled,
                    // overriding both promotion routes above. When autoAddAgent is true, EWF has
                    // no effect here.
                    if (hasEWF == true && autoAddAgent == false)
                    {
                        agent.EnrollementState = EnrollementState.Unenrolled;
                    }

                    // if state is EnrollmentInProgress
                    doAutoEnroll = agent.EnrollementState == EnrollementState.EnrollementInProgress;
				}

				// register the agent <=> manager association
				daoAgent.SaveOrUpdate(agent);

				// The last-pulse record is keyed by agent.Id and is created when none exists.
				// Enlisting counts as a pulse at the current time, and the online flag is derived
				// from that time, the pulse delay and the agent version.
				LastPulsePoco agentLastPulse = daoAgentLastPulse.Get(agent.Id) ?? new LastPulsePoco { agent_Id = agent.Id };
				agentLastPulse.PulseDelay = agent.PulseDelay;
				agentLastPulse.LastPulse = DateTime.Now;
                agentLastPulse.IsOnline = ManagerCommon.IsAgentOnline(agentLastPulse.LastPulse, agent.PulseDelay, agent.DeviceAgentVersion);

				daoAgentLastPulse.SaveOrUpdate(agentLastPulse);

				// The pulse link record ties the agent to its last-pulse record and is created
				// when the agent has none.
				AgentPulsePoco agentPulse = daoAgentPulse.Get(agent) ?? new AgentPulsePoco();
				agentPulse.Agent = agent;
				agentPulse.PulseInfo = agentLastPulse;

				daoAgentPulse.SaveOrUpdate(agentPulse);

				// Enrolled agents return true as well. For example, an agent that arrives already
				// Enrolled skips the state block but still returns true here.
				doAutoEnroll |= agent.EnrollementState == EnrollementState.Enrolled;

				Logger.GetLogger().Debug("Agent {0} Enlisted: {1}", agent.AgentIdentifier, doAutoEnroll);
			}
			else
			{
                Logger.GetLogger(this).Error("daoFactory is null : {0} - transaction is null : {1} - agent is null : {2}", isDaoFactoryNull, isTransactionNull, isAgentNull);
            }

			return doAutoEnroll;
		}
		#endregion

        #region Pulse Frequency

        /// <summary>
        /// Starts a timer that first fires at once and then every minute. The caller is blocked
        /// until that first computation finishes. The event is set even when the computation
        /// throws, so the wait always ends after the first tick.
        /// </summary>
        public static void InitializePulseFrequency()
        {
            var logger = Logger.GetLogger(typeof(EnlistmentManager));

            ManualResetEvent initializationDone = new ManualResetEvent(false);
            // Holding the timer in a static field keeps it reachable. A System.Threading.Timer
            // with no references can be collected and stop firing.
            _pulseFrequencyComputer = new Timer((state) =>
            {
                Miletia.Common.Utils.Utils.SetThreadName("Compute PulseFrequency");
                try
                {
                    ComputePulseFrequency(logger);
                }
                catch (Exception e)
                {
                    logger.Error("An error occurred while computing pulse frequency", e);
                }

                // Set comes after the try/catch so a failing first run still releases the waiting
                // caller. On later ticks it sets an event that is already set, which has no
                // effect.
                initializationDone.Set();
            }, null, TimeSpan.Zero, TimeSpan.FromMinutes(1));

            //attend que l'initialisation soit faite pour continuer
            initializationDone.WaitOne();
        }

        /// <summary>
        /// Baselines from the last computation. They start at 0, so the first tick recomputes
        /// whenever the counts are above 0. With no devices at all, 0 is inside the band 0..0 and
        /// nothing is recomputed unless custom mode is on.
        /// </summary>
        private static Timer _pulseFrequencyComputer;
        private static int _lastComputeTotalDevices;
        private static int _lastComputedTotalDevicesPulseFrequency;
        private static int _lastComputeUsedLicenses;
        /// <summary>
        /// Stays 0 until the third block first runs; LastComputedPulseFrequency then reports 30.
        /// </summary>
        private static int _lastComputedPulseFrequency;
        private static int _lastComputedUsedLicensesPulseFrequency;
        private static int _lastCustomPulseFrequency;
        private static bool _lastCustomModeEnabled;
        private static int _lastCountAgentWithMqtt;

        /// <summary>
        /// One DAO transaction, begun with false, holds this whole computation. Each of the three
        /// blocks below is recomputed on its own only when its inputs move outside a 10% band or
        /// the custom settings change. The finally block tries to commit and always closes the
        /// session, whether or not a step threw.
        /// </summary>
        private static void ComputePulseFrequency(Miletia.Common.Logging.ILogger logger)
        {
            DaoFactory daoFactory = new DaoFactory();
            DaoTransaction daoTransaction = daoFactory.CreateDaoTransaction();
            daoTransaction.Begin(false);
            try
            {
                var daoConfig = daoFactory.CreateDaoManagerConfiguration(daoTransaction);
                // The lambdas give the defaults used when a setting is missing: Auto mode, a
                // custom value of 30, and custom mode off.
                int mode = daoConfig.RetrieveConfig("pulse_frequency_mode", () => (int) WMPulseFrequencyMode.Auto);
                int rateOfChange = daoConfig.RetrieveConfig("pulse_custom_value", () => 30 /* minimum pulsefrequency */);
                int customMode = daoConfig.RetrieveConfig("pulse_custom", () => (int) YesOrNo.No);

                LicenseUsage licenseUsage = LicenseUtils.GetLicenseUsage(daoFactory, daoTransaction);

                var lastpulse = daoFactory.CreateDaoLastPulse(daoTransaction);
                var countMqttConnectedAndOnline = lastpulse.CountMqttConnectedAndOnline();

                // Convert.ToBoolean on an int is true for any non-zero value.
                bool enabledCustomRateOfChange = Convert.ToBoolean(customMode);

                // A custom value change counts only while custom mode is on. Editing the value
                // with custom mode off triggers nothing. Switching custom mode on or off also
                // counts as a change.
                bool customRateOfChangeChanged = enabledCustomRateOfChange != _lastCustomModeEnabled || (enabledCustomRateOfChange && _lastCustomPulseFrequency != rateOfChange);
                // Android devices are removed from both counts before the band checks.
                int nonAndroidTotalDevices = licenseUsage.TotalDevices - licenseUsage.TotalAndroidDevices;
                int nonAndroidLicensedDevices = licenseUsage.LicensedDevices - licenseUsage.LicensedAndroidDevices;
                // The 10% band keeps the unenrolled frequency from being recomputed on small fleet
                // changes. With 100 stored and 105 counted now, the band is 94.5..115.5, so
                // nothing changes. With 120 counted, the band is 108..132 and 100 falls below it,
                // so the frequency is recomputed. The comparison is against the non-Android count,
                // but the block below stores licenseUsage.TotalDevices.
                bool totalDevicesChanged = _lastComputeTotalDevices < nonAndroidTotalDevices*0.9 || _lastComputeTotalDevices > nonAndroidTotalDevices*1.1;
                // Same 10% band as the device check, applied to licensed non-Android devices.
                bool usedLicensesChanged = _lastComputeUsedLicenses < nonAndroidLicensedDevices*0.9 || _lastComputeUsedLicenses > nonAndroidLicensedDevices*1.1;

                if (customRateOfChangeChanged || totalDevicesChanged)
                {
                    //compute pulse frequency for unenrolled agents : use global frequency
                    _lastComputedTotalDevicesPulseFrequency = Utils.CalculatePulseFrequencyUnenrolled(licenseUsage.TotalDevices, enabledCustomRateOfChange, rateOfChange);

                    // The unenrolled frequency is saved as the pulse_frequency_unenrolled setting.
                    daoConfig.SaveConfiguration("pulse_frequency_unenrolled", _lastComputedTotalDevicesPulseFrequency);
                    logger.Info($"Set pulse frequency for not enrolled agents to {_lastComputedTotalDevicesPulseFrequency}");

                    _lastComputeTotalDevices = licenseUsage.TotalDevices;
                }

                // The short-pulse frequency is based on all licensed non-Android devices and is
                // pushed to the MQTT engine. If MQTT is not available the push is skipped, but the
                // value stays in the field that LastComputedUsedLicensesPulseFrequency reports.
                if (customRateOfChangeChanged || usedLicensesChanged)
                {
                    // compute shortpulsefrequency for agents with mqtt
                    _lastComputedUsedLicensesPulseFrequency = Utils.CalculatePulseFrequency(nonAndroidLicensedDevices, mode, enabledCustomRateOfChange, rateOfChange);
                    try
                    {
                        MqttEngine.GetInstance().UpdateShortPulse(_lastComputedUsedLicensesPulseFrequency);
                    }
                    catch (MqttNotAvailableException)
                    {
                    }
                }

                // Also recomputes when the count of MQTT-connected online agents leaves its 10%
                // band. For example, a stored 50 with 60 counted now gives a band of 54..66, and
                // 50 is below it. The count used is licensed minus MQTT plus one: 100 licensed
                // with 40 on MQTT gives 61.
                if (customRateOfChangeChanged || usedLicensesChanged || _lastCountAgentWithMqtt < countMqttConnectedAndOnline*0.9 || _lastCountAgentWithMqtt > countMqttConnectedAndOnline*1.1)
                {
                    // compute pulsefrequency for agents without mqtt
                    _lastComputedPulseFrequency = Utils.CalculatePulseFrequency(nonAndroidLicensedDevices - countMqttConnectedAndOnline + 1, mode, enabledCustomRateOfChange, rateOfChange);
                    daoConfig.SaveConfiguration("pulse_frequency", _lastComputedPulseFrequency);

                    logger.Info($"Set pulse frequency for others agents to {_lastComputedPulseFrequency}");

                    // Both baselines are updated only here. When only licences changed, the block
                    // above has already pushed the short pulse, and this block records the new licence
                    // count.
                    _lastComputeUsedLicenses = nonAndroidLicensedDevices;
                    _lastCountAgentWithMqtt = countMqttConnectedAndOnline;
                }

                // The custom value baseline moves only on a counted change. The mode flag is
                // recorded on every tick, so switching custom mode is counted once.
                if (customRateOfChangeChanged)
                {
                    _lastCustomPulseFrequency = rateOfChange;
                }
                _lastCustomModeEnabled = enabledCustomRateOfChange;
            }
            finally
            {
                // Commit reports success as a bool, and the debug line is written only when it
                // returns true.
                if (daoTransaction.Commit(logger))
                {
                    logger.Debug("Pulse frequency saved in database");
                }
                daoTransaction.CloseSession();
            }
        }

        /// <summary>
        /// Reports at least 30: a stored 0 (nothing computed yet) or a stored 20 both read as 30,
        /// while 45 reads as 45.
        /// </summary>
        public static int LastComputedPulseFrequency
        {
            get { return _lastComputedPulseFrequency >= 30 ? _lastComputedPulseFrequency : 30; }
        }

        /// <summary>
        /// Uses the same floor of 30 as LastComputedPulseFrequency.
        /// </summary>
        public static int LastComputedUsedLicensesPulseFrequency
        {
            get
            {
                return _lastComputedUsedLicensesPulseFrequency >= 30 ? _lastComputedUsedLicensesPulseFrequency : 30;
            }
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Reads enroll_auto again on every access, with no caching. A missing or unparsable value
        /// gives false.
        /// </summary>
        private bool AutoEnrollmentEnabled
        {
            get
            {
                bool isAutoEnrollEnabled = false;

                if (daoManagerConfiguration == null)
                {
                    daoManagerConfiguration = new WrapperDaoManagerConfiguration();
                }

                bool.TryParse(daoManagerConfiguration.GetConfig("enroll_auto"), out isAutoEnrollEnabled);

                return isAutoEnrollEnabled;
            }
        }

        /// <summary>
        /// The trigger data carries a clone of the agent, so later changes to agent do not reach
        /// it. Hidden follows the current auto-enroll setting. Any commands that come back are
        /// published in the same transaction.
        /// </summary>
        private void LaunchAgentDiscoveredTrigger(AgentPoco agent, DaoTransaction daoTransaction)
        {
            AgentDiscoveredTriggerData agentDiscoveredTriggerData = new AgentDiscoveredTriggerData()
            {
                Agent = Utils.Clone(agent),
                Hidden = AutoEnrollmentEnabled
            };

            CommandPoco[] agentDiscoveredCommands = AutomaticPoliciesEngine.PerformTriggerData(daoTransaction, agentDiscoveredTriggerData, -1);

            if (agentDiscoveredCommands != null)
            {
                Publisher.PublishPoliciesCommands(daoTransaction, agentDiscoveredCommands);
            }
        }

        /// <summary>
        /// Matches the agent by its identity hashes. It returns false without touching the database
        /// when either hash is blank or a dependency is null.
        /// </summary>
        protected bool EnlistAgentFromAgentIdentity(AgentInfo agentInfo, DaoTransaction transaction, bool autoAddAgent)
        {
            bool enlistAgentResult = false;

            if (daoFactory != null && agentInfo != null && transaction != null)
            {
                AgentIdentity agentIdentity = agentInfo.AgentIdentity;

                if (agentIdentity != null && !string.IsNullOrWhiteSpace(agentIdentity.GeneratedHash) && !string.IsNullOrWhiteSpace(agentIdentity.SavedHash))
                {
                    DaoAgent daoAgent = daoFactory.CreateDaoAgent(transaction);
                    // A stored agent whose generated hash equals the reported one counts as the
                    // same device. Its stored identifier is reused in the else branch below.
                    AgentPoco agent = daoAgent.FindByHash(agentIdentity.GeneratedHash);

                    Logger.GetLogger(this).Info("Agent found by hash : {0}", agent != null);
                    Logger.GetLogger(this).Info("Agent is schizophrenic : {0}", agentIdentity.GeneratedHash != agentIdentity.SavedHash);

                    if (agent == null)
                    {
                        // With no hash match, the agent is looked up by the reported identifier
                        // and then by the identifier it had before.
                        agent = daoAgent.Get(agentInfo.AgentIdentifier) ?? daoAgent.GetFromPreviousID(agentInfo.AgentIdentifier);

                        // A new record is needed when nothing was found, or when the reported
                        // generated and saved hashes differ, even if a stored record exists.
                        bool needNewAgent = agent == null || agentIdentity.GeneratedHash != agentIdentity.SavedHash;

                        // When an existing record is reused, its stored GeneratedHash replaces the
                        // reported SavedHash, but only if it is not blank. For example, a record
                        // with hash H1 and a report saved hash of H2 leaves SavedHash as H1.
                        string agentSavedHash = !needNewAgent ? agent.GeneratedHash : null;

                        agentIdentity.SavedHash = !string.IsNullOrWhiteSpace(agentSavedHash) ? agentSavedHash : agentIdentity.SavedHash;

                        // Every agent matched without a hash match gets a fresh identifier here. A
                        // reused record takes that new identifier and has its previous identifier
                        // cleared.
                        agentInfo.AgentIdentifier = Guid.NewGuid();

                        if (needNewAgent)
                        {
                            agent = new AgentPoco(agentInfo.AgentIdentifier)
                            {
                                CreateDate = DateTime.Now,
                                SavedHash = agentIdentity.SavedHash,
                            };
                        }
                        else
                        {
                            agent.AgentIdentifier = agentInfo.AgentIdentifier;
                            agent.PreviousAgentIdentifier = Guid.Empty;
                            agent.SavedHash = agentIdentity.SavedHash;
                        }

                        // Only agents whose version parses and is older than
                        // AgentIdentitySearchEngineBirthVersion get the generated hash stored on
                        // the record. A missing or unparsable version skips this step.
                        if (!string.IsNullOrWhiteSpace(agentInfo.DeviceAgentVersion) && Version.TryParse(agentInfo.DeviceAgentVersion, out Version agentVersion) && agentVersion < GlobalManagerData.AgentIdentitySearchEngineBirthVersion)
                        {
                            agent.GeneratedHash = agentIdentity.GeneratedHash;
                        }

                        // One MAC difference is never allowed on this path, while the revival
                        // branch below reads that allowance from configuration.
                        DuplicationReason duplicationReason = ManagerCommon.GuessDuplicationReason(agentIdentity, false);

                        if (ManagerCommon.IsConflictingReason(duplicationReason))
                        {
                            // The conflict is checked against whichever record already owns the
                            // saved hash. With no such record there is nothing to conflict with
                            // here, unlike the revival branch below, which still flags a
                            // differing saved hash.
                            AgentPoco fromDbAgent = daoAgent.FindByHash(agent.SavedHash);

                            if (fromDbAgent != null)
                            {
                                // The resolver is given both machine names and decides whether the
                                // callback runs. Only the callback marks the agent as in conflict.
                                ManagerCommon.AgentConflictResolver(duplicationReason, agentInfo.MachineName, fromDbAgent.MachineName, () =>
                                {
                                    agent.DuplicationReason = duplicationReason;
                                    agent.EnrollementState = EnrollementState.DuplicationInConflict;
                                });
                            }
                        }

                        // Captured before the save, because EnlistAgent clears Removed when it
                        // runs its state logic.
                        bool recoveredAgent = agent.Removed;

                        enlistAgentResult = SaveAgentInfoAndGetEnlistAgentResult(agent, agentInfo, transaction, autoAddAgent);

                        // && binds tighter than ||, so the trigger fires for a new agent, or for
                        // one that was removed before the save and is not removed after it.
                        if (needNewAgent || !agent.Removed && recoveredAgent)
                        {
                            this.LaunchAgentDiscoveredTrigger(agent, transaction);
                        }
                    }
                    else
                    {
                        // A hash match means the device keeps the identifier stored on its record
                        // rather than the one it reported.
                        agentInfo.AgentIdentifier = agent.AgentIdentifier;

                        // Revival skips agents in UnenrollementInProgress. Revived agents get the
                        // conflict check and the discovered trigger before they are saved.
                        if (agent.Removed && agent.EnrollementState != EnrollementState.UnenrollementInProgress)
                        {
                            agent.Removed = false;

                            bool allowOneMacDiff = ConfigurationManager.OneMacDiffIsAllowed();

                            DuplicationReason duplicationReason = ManagerCommon.GuessDuplicationReason(agentIdentity, allowOneMacDiff);

                            if (ManagerCommon.IsConflictingReason(duplicationReason))
                            {
                                AgentPoco fromDbAgent = daoAgent.FindByHash(agentIdentity.SavedHash);

                                if (fromDbAgent != null)
                                {
                                    ManagerCommon.AgentConflictResolver(duplicationReason, agentInfo.MachineName, fromDbAgent.MachineName, () =>
                                    {
                                        agent.DuplicationReason = duplicationReason;
                                        agent.EnrollementState = EnrollementState.DuplicationInConflict;
                                    });
                                }
                                else if (agentIdentity.SavedHash != agent.SavedHash)
                                {
                                    agent.DuplicationReason = duplicationReason;
                                    agent.EnrollementState = EnrollementState.DuplicationInConflict;
                                }
                            }

                            this.LaunchAgentDiscoveredTrigger(agent, transaction);
                        }

                        enlistAgentResult = SaveAgentInfoAndGetEnlistAgentResult(agent, agentInfo, transaction, autoAddAgent);
                    }

                    // The refresh handler is attached only on success, and it runs when the
                    // transaction commits.
                    if (enlistAgentResult)
                    {
                        transaction.TransactionCommitted += () =>
                        {
                            _asyncEngine.RefreshDevicesOverview();
                            _asyncEngine.UpdateLicenses();
                        };
                        transaction.Commit();
                    }
                }
            }

            return enlistAgentResult;
        }

        /// <summary>
        /// Every enlist path goes through this method. It begins the transaction, passes agent and
        /// agentInfo to the adapter's Load, runs EnlistAgent with the current auto-enroll setting
        /// and commits. When the result is false, the pulse delay may be reset for an unenrolled
        /// agent before the commit.
        /// </summary>
        private bool SaveAgentInfoAndGetEnlistAgentResult(AgentPoco agent, AgentInfo agentInfo, DaoTransaction transaction, bool autoAddAgent)
        {
            var adapter = this.adapterFactory.GetManagerAdapter(agentInfo, transaction);
            // Begin comes before Load and EnlistAgent so all their work belongs to this
            // transaction.
            transaction.Begin(false);
            adapter.Load(agent, agentInfo);

            bool enlistAgentResult = this.EnlistAgent(agent, transaction, AutoEnrollmentEnabled, autoAddAgent);

            if (!enlistAgentResult)
            {
                this.SetUnenrolledAgentPulseState(agentInfo, agent);
            }

            agent.IsLocalServer = false;

            transaction.Commit();

            return enlistAgentResult;
        }

        /// <summary>
        /// Tries a match by MAC addresses first. A unique match keeps its record, moves its old
        /// identifier to PreviousAgentIdentifier and takes the reported one. Without a MAC match,
        /// the agent is looked up by identifier or created.
        /// </summary>
        private bool EnlistAgentFromAgentIdentifier(AgentInfo agentInfo, DaoTransaction daoTransaction, bool autoAddAgent)
        {
            bool enlistAgentResult = false;

            AgentPoco agent = FindAgentByMac(agentInfo, daoTransaction);

            if (agent == null)
            {
                agent = FindExistingAgentPoco(agentInfo, daoTransaction);

                if (agent != null)
                {
                    // An Id of 0 is treated as a record not yet stored, such as one just built by
                    // FindExistingAgentPoco. Such agents and revived ones fire the discovered
                    // trigger.
                    bool newAgent = agent.Id == 0;
                    bool recoveredAgent = agent.Removed;

                    enlistAgentResult = SaveAgentInfoAndGetEnlistAgentResult(agent, agentInfo, daoTransaction, autoAddAgent);

                    if (newAgent || !agent.Removed && recoveredAgent)
                    {
                        this.LaunchAgentDiscoveredTrigger(agent, daoTransaction);
                    }
                }

            }
            else
            {
                agent.PreviousAgentIdentifier = agent.AgentIdentifier;
                agent.AgentIdentifier = agentInfo.AgentIdentifier;

                enlistAgentResult = SaveAgentInfoAndGetEnlistAgentResult(agent, agentInfo, daoTransaction, autoAddAgent);
            }

            if (agent != null)
            {
                // The handler is attached whenever an agent was found, but this method commits
                // only when enlistment succeeded.
                daoTransaction.TransactionCommitted += () =>
                {
                    _asyncEngine.RefreshDevicesOverview();
                    _asyncEngine.UpdateLicenses();
                };

                if (enlistAgentResult)
                {
                    daoTransaction.Commit();
                }
            }

            return enlistAgentResult;
        }
        /// <summary>
        /// Enlists by identifier only, with no hash or MAC matching and with autoAddAgent false. An
        /// empty Guid with no stored record enlists nothing and returns false.
        /// </summary>
        public bool EnlistAgent(IDaoContext daoContext, AgentInfo agentInfo)
        {
            bool enlistAgentResult = false;
            AgentPoco agent = daoContext.Create<DaoAgent>().Get(agentInfo.AgentIdentifier);

            if (agent == null && agentInfo.AgentIdentifier != Guid.Empty)
            {
                agent = new AgentPoco(agentInfo.AgentIdentifier)
                {
                    CreateDate = DateTime.Now
                };
            }

            if (agent != null)
            {
                bool newAgent = agent.Id == 0;
                bool recoveredAgent = agent.Removed;

                enlistAgentResult = this.SaveAgentInfoAndGetEnlistAgentResult(agent, agentInfo, daoContext.Transaction, false);

                if (newAgent || !agent.Removed && recoveredAgent)
                {
                    this.LaunchAgentDiscoveredTrigger(agent, daoContext.Transaction);
                }

                daoContext.Transaction.TransactionCommitted += () =>
                {
                    _asyncEngine.RefreshDevicesOverview();
                    _asyncEngine.UpdateLicenses();
                };

                if (enlistAgentResult)
                {
                    daoContext.Transaction.Commit();
                }
            }

            return enlistAgentResult;
        }

        /// <summary>
        /// Entry point for agent reports. The identity path is taken whenever AgentIdentity is
        /// present, and the identifier path otherwise. Null input is logged and returns false.
        /// </summary>
        public virtual bool EnlistAgent(AgentInfo agentInfo, DaoTransaction transaction, bool autoAddAgent = false)
        {
            bool enlistAgentResult = false;
            bool valueNotSet = agentInfo == null;
            bool daoTransactionValueNotSet = transaction == null;

            if (!valueNotSet && !daoTransactionValueNotSet)
            {
                if (agentInfo.AgentIdentity != null)
                {
                    Logger.GetLogger().Debug("Enlist the agent {0} from its Identity", agentInfo.AgentIdentifier);
                    enlistAgentResult = this.EnlistAgentFromAgentIdentity(agentInfo, transaction, autoAddAgent);
                }
                else
                {
                    Logger.GetLogger().Debug("Enlist the agent {0} from its AgentIdentifier", agentInfo.AgentIdentifier);
                    enlistAgentResult = this.EnlistAgentFromAgentIdentifier(agentInfo, transaction, autoAddAgent);
                }
            }
            else
            {
                Logger.GetLogger(this).Error("transaction is null : {0} - agentInfo is null : {1}", daoTransactionValueNotSet, valueNotSet);
            }

            return enlistAgentResult;
        }

        /// <summary>
        /// Returns the single stored agent that shares MACs with the report and has a different
        /// identifier. A candidate matches when all reported MACs are among its own, or all its
        /// MACs are among the reported ones.
        /// </summary>
        public AgentPoco FindAgentByMac(AgentInfo agentInfo, DaoTransaction transaction)
        {
            AgentPoco agent = null;

            bool valueNotSet = agentInfo == null;
            bool daoFactoryValueNotSet = daoFactory == null;
            bool daoTransactionValueNotSet = transaction == null;

            if (!daoFactoryValueNotSet && !daoTransactionValueNotSet)
            {
                DaoAgent daoAgent = daoFactory.CreateDaoAgent(transaction);

                if (daoAgent != null && !valueNotSet && agentInfo.Networks != null && agentInfo.Networks.Count > 0)
                {
                    var discoveredMacs = agentInfo.Networks.Select(x => x.MacAddress).ToList();
                    var matchingAgents = daoAgent.GetByMacs(discoveredMacs);

                    if (matchingAgents != null)
                    {
                        // The agent that already holds the reported identifier is excluded, so a
                        // match always means an identifier change.
                        var matchableAgents = matchingAgents.Where(x => x.AgentIdentifier != agentInfo.AgentIdentifier).ToArray();
                        Logger.GetLogger(this).Debug("{0} matchable agent from MAC addresses", matchableAgents.Length);

                        foreach (var matchableAgent in matchableAgents)
                        {
                            var identifiedMacs = matchableAgent.Networks.Select(x => x.MacAddress).ToList();
                            int matchingMacs = identifiedMacs.Intersect(discoveredMacs).Count();

                            // For example, with reported {A,B}, a candidate with {A,B,C} matches
                            // because it shares 2 of 2 reported MACs, and a candidate with {A}
                            // matches because it shares 1 of its own 1.
                            if (matchingMacs == discoveredMacs.Count || matchingMacs == identifiedMacs.Count())
                            {
                                if (agent != null)
                                {
                                    // A second match makes the result ambiguous, so the method
                                    // returns null and the caller falls back to the identifier
                                    // lookup.
                                    agent = null;
                                    break;
                                }
                                else
                                {
                                    agent = matchableAgent;
                                }
                            }
                        }
                    }
                }
            }

            return agent;
        }

        /// <summary>
        /// Returns the stored agent with the reported identifier, or a new unsaved one with the
        /// current time as CreateDate when none exists. An empty Guid gives null and an error log.
        /// </summary>
        public AgentPoco FindExistingAgentPoco(AgentInfo agentInfo, DaoTransaction transaction)
        {
            AgentPoco agent = null;

            bool valueNotSet = agentInfo == null;
            bool daoFactoryValueNotSet = daoFactory == null;
            bool daoTransactionValueNotSet = transaction == null;

            if (!daoFactoryValueNotSet && !daoTransactionValueNotSet)
            {
                DaoAgent daoAgent = daoFactory.CreateDaoAgent(transaction);
                bool daoAgentValueNotSet = daoAgent == null;

                if (!daoAgentValueNotSet && !valueNotSet)
                {
                    AgentPoco agentFromDb = daoAgent.Get(agentInfo.AgentIdentifier);

                    if (agentFromDb == null)
                    {
                        if (agentInfo.AgentIdentifier != Guid.Empty)
                        {
                            Logger.GetLogger().Info("Detect new agent : {0} with ip {1}", agentInfo.AgentIdentifier, agentInfo.IpAddress);

                            agent = new AgentPoco(agentInfo.AgentIdentifier)
                            {
                                CreateDate = DateTime.Now
                            };
                        }
                        else
                        {
                            Logger.GetLogger(this).Error("Can't have an agent with an AgentIdentifier which is an empty Guid");
                        }
                    }
                    else
                    {
                        agent = agentFromDb;
                    }
                }
                else
                {
                    Logger.GetLogger(this).Error("daoAgent is null : {0} - agentInfo is null : {1}", daoAgentValueNotSet, valueNotSet);
                }
            }
            else
            {
                Logger.GetLogger(this).Error("daoFactory is null : {0} - transaction is null : {1}", daoFactoryValueNotSet, daoTransactionValueNotSet);
            }

            return agent;
        }

        /// <summary>
        /// Unenrolls a stored agent within the given transaction, returning true only when the
        /// agent was found. The order is: stop any VNC connection, fire the unenrolled policies,
        /// set Unenrolled, flag the identity record, then close the matching command response.
        /// </summary>
        public virtual bool UnlistAgent(Guid agentIdentifier, Guid webguid, DaoTransaction transaction)
        {
            bool unenrollAgent = false;

            Logger.GetLogger().Debug("Unlist the agent {0}", agentIdentifier);

            bool daoFactoryValueNotSet = daoFactory == null;
            bool daoTransactionValueNotSet = transaction == null;

            if (!daoFactoryValueNotSet && !daoTransactionValueNotSet)
            {
                transaction.Begin(false);

                DaoAgent daoAgent = daoFactory.CreateDaoAgent(transaction);

                if (daoAgent != null)
                {
                    AgentPoco agent = daoAgent.Get(agentIdentifier);

                    if (agent != null)
                    {
                        using (DaoContext daoContext = DaoContext.Create(daoFactory, transaction))
                        {
                            VncSecureEngine.VncSecureEngine.Instance.StopConnection(daoContext, agent, false);
                        }

                        // The clone is taken before the state changes, so the policies see the
                        // agent as it was before unenrollment.
                        AgentUnenrolledTriggerData agentUnenrolledTriggerData = new AgentUnenrolledTriggerData()
                        {
                            Agent = Utils.Clone(agent)
                        };
                        
                        CommandPoco[] agentUnenrolledCommands = AutomaticPoliciesEngine.PerformTriggerData(transaction, agentUnenrolledTriggerData, -1);

                        if (agentUnenrolledCommands != null)
                        {
                            Publisher.PublishPoliciesCommands(transaction, agentUnenrolledCommands);
                        }

                        agent.EnrollementState = EnrollementState.Unenrolled;

                         daoAgent.SaveOrUpdate(agent);

                        var daoAgentIdentity = daoFactory.CreateDaoAgentIdentity(transaction);
                        var agentIdentityPoco = daoAgentIdentity.Get(agentIdentifier);
                        if (agentIdentityPoco != null)
                        {
                            agentIdentityPoco.Unenrolled = true;
                            daoAgentIdentity.Update(agentIdentityPoco);
                        }

                        unenrollAgent = true;

                        // EWF agents skip closing the command response. A null WriteFilterType
                        // counts as not EWF.
                        if (agent.WriteFilterType != "EWF")
                        {
                            var daoCommandResponse = daoFactory.CreateDaoCommandResponse(transaction);

                            if (daoCommandResponse != null && webguid != Guid.Empty)
                            {
                                CommandResponsePoco responsePoco = daoCommandResponse.Get(agent, webguid);

                                if (responsePoco != null)
                                {
                                    responsePoco.DateStop = DateTime.Now;
                                    responsePoco.ResponseState = ResponseState.Success;
                                    responsePoco.Persisted = true;
                                }
                                else
                                {
                                    Logger.GetLogger(this).Error("responsePoco is null : true, can't get the command from its webguid");
                                }
                            }
                            else
                            {
                                Logger.GetLogger(this).Error("daoCommandResponse is null : true");
                            }
                        }
                        
                        // The licence update waits until the commit.
                        transaction.TransactionCommitted += () =>
                        {
                            _asyncEngine.UpdateLicenses();
                        };
                        transaction.Commit();
                    }
                    else
                    {
                        Logger.GetLogger().Error("Error when unlist the agent {0}, agent not found in database.", agentIdentifier);
                    }
                }
                else
                {
                    Logger.GetLogger(this).Error("daoAgent is null : true");
                }

                transaction.Commit();
                // These refreshes run whether or not the agent was found.
                _asyncEngine.RefreshGroups();
                _asyncEngine.RefreshDevicesList();
                _asyncEngine.RefreshDevicesOverview();
                _asyncEngine.RefreshVncProxy();
            }
            else
            {
                Logger.GetLogger(this).Error("daoFactory is null : {0} - transaction is null {1}", daoFactoryValueNotSet, daoTransactionValueNotSet);
            }

            Logger.GetLogger().Debug("Agent {0} Unlisted: {1}", agentIdentifier, unenrollAgent);

            return unenrollAgent;
        }

        /// <summary>
        /// Each call creates a new Guid. The ports come from the server, with 80 and 443 passed in.
        /// The DNS address replaces Ip only when NetworkTools accepts it as external. PulseInfo
        /// carries the floored pulse frequency, so it is at least 30.
        /// </summary>
        public virtual Miletia.Common.Enlistment.Enlistment GetEnlistmentObject()
        {
            Miletia.Common.Enlistment.Enlistment enlistment;
            int httpPort = this.server.GetDefaultPort(80);
            int httpsPort = this.server.GetPortSSL(443);

            enlistment = new Miletia.Common.Enlistment.Enlistment(Guid.NewGuid(), this.globalCommon.GetServerUrl(), httpPort, httpsPort, "hash");

            var dnsAddress = ManagerUtils.DnsAddress;

            if (NetworkTools.CheckExternalAddress(dnsAddress))
            {
                enlistment.Ip = dnsAddress;
            }

            enlistment.PulseInfo = LastComputedPulseFrequency;

            return enlistment;
        }

        /// <summary>
        /// A port of 0 means the configured enroll port. Connect fixes the remote endpoint, which
        /// lets Send be called without one. A new client is used for each datagram.
        /// </summary>
        private void SendDatagram(System.Net.IPAddress currentIP, byte[] data, int port = 0)
        {
            if (port == 0)
            {
                port = this.EnlistmentPort;
            }

            using (System.Net.Sockets.UdpClient udpClient = new System.Net.Sockets.UdpClient())
            {
                udpClient.Connect(currentIP, port);
                udpClient.Send(data, data.Length);
                udpClient.Close();
            }
        }

        /// <summary>
        /// The datagram is the binary-serialized enlistment record, rebuilt on every call.
        /// </summary>
        private byte[] CreateDatagram()
        {
            Miletia.Common.Enlistment.Enlistment enlistment = this.GetEnlistmentObject();

            return BinarySerializer.ObjectToByteArray(enlistment);
        }

        // public for test only
        public bool EvaluateUnenrolledAgentPulseNeedUpdate(AgentInfo agentInfo, out int pulseFrequency)
        {
            bool agentPulseNeedUpdate = false;
            pulseFrequency = 30;

            Version deviceAgentVersion = null;

            if (agentInfo.Configuration != null && agentInfo.DeviceAgentVersion != null && Version.TryParse(agentInfo.DeviceAgentVersion, out deviceAgentVersion) && deviceAgentVersion >= new Version(2, 12, 10, 0))
            {
                agentPulseNeedUpdate = UnenrolledAgentPulseNeedUpdate(agentInfo, out pulseFrequency);
            }

            return agentPulseNeedUpdate;
        }

        /// <summary>
        /// The frequency counts as changed when it lies outside ±30% of the agent's current delay.
        /// A delay of 100 gives a band of 70..130: 120 needs no update, while 140 or 60 does.
        /// </summary>
        private bool UnenrolledAgentPulseNeedUpdate(AgentInfo agentInfo, out int pulseFrequency)
        {
            pulseFrequency = ConfigurationManager.GetPulseFrequencyUnenrolled();
            var agentConfigPulseDelay = agentInfo.Configuration.PulseDelay;

            return pulseFrequency > agentConfigPulseDelay + agentConfigPulseDelay * 0.3 || pulseFrequency < agentConfigPulseDelay - agentConfigPulseDelay * 0.3;
        }

        /// <summary>
        /// The agent's pulse delay changes only when the band check fails. Otherwise the delay it
        /// already has is kept.
        /// </summary>
        private void SetUnenrolledAgentPulseState(AgentInfo agentInfo, AgentPoco agent)
        {
            int pulseFrequency;

            if (this.EvaluateUnenrolledAgentPulseNeedUpdate(agentInfo, out pulseFrequency))
            {
                agent.PulseDelay = pulseFrequency;
            }
        }
        #endregion

        #region Setter
        /// <summary>
        /// The setters replace dependencies after construction, and each one takes effect on the
        /// next call that uses it.
        /// </summary>
        public void SetGlobalCommon(GlobalCommon globalCommon)
        {
            this.globalCommon = globalCommon;
        }
        public void SetDaoFactory(DaoFactory factory)
        {
            this.daoFactory = factory;
        }
        public void SetLicenseManager(ILicenseManager licenseManager)
        {
            this._licenseManager = licenseManager;
        }
        public void SetDaoManagerConfiguration(IWrapperDaoManagerConfiguration daoManagerConfiguration)
        {
            this.daoManagerConfiguration = daoManagerConfiguration;
        }
        public void SetAdapterFactory(IWrapperAdapterFactory adapterFactory)
        {
            this.adapterFactory = adapterFactory;
        }
        public void SetServer(IServer server)
        {
            this.server = server;
        }
        #endregion
    }
}
