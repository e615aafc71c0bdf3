/*
 * Creates and detects the two default monitoring rules, security and health, which are stored
 * under fixed Guids so other code can find them without knowing their database ids. The Exist
 * methods load a rule by Guid through the DAO factory within the given transaction. The Create
 * methods build a MonitoringRulePoco with its condition triggers and save it directly on the
 * transaction's session, without checking whether the Guid is already stored. Both rules use ALERT
 * level, the same 15 and 16 hour frequencies and EvaluateOr.
 */
using System;
using Miletia.Dao;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Common.Monitoring;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Common.Models.DeviceSecurity;

namespace Miletia.Web.Manager.Configuration.Monitoring {
	public class MonitoringDefaultRules {
		#region Object handling methods

		public MonitoringDefaultRules(DaoFactory daoFactory, DaoTransaction daoTransaction) {
			this.factory = daoFactory;
			this.transaction = daoTransaction;
		}

		#endregion Object handling methods

		#region Business methods

		/// <summary> We store the security rule guid in the database
		/// so we can't hard write the guid of the rule in the program,
		/// instead we must check if in the database rule guid exist
		/// </summary>
		/// <returns>if monitroing security rule exist</returns>
		public bool SecurityMontoringRuleExist() {
			// Only presence matters; the loaded rule is not returned.
			bool security = false;
			var rule = this.factory.CreateDaoMonitoringRule(this.transaction).Get(MonitoringDefaultRules.SecurityGuid);
			if (rule != null) {
				security = true;
			}
			return security;
		}

		/// <summary>
		/// Builds six triggers that differ only in Params, each testing whether property
		/// sys.dev.security for that component equals WSC_SECURITY_PROVIDER_HEALTH.POOR as a
		/// string. Every trigger gets a fresh Guid, so two created rules never share trigger ids,
		/// while the rule's own Guid is the fixed SecurityGuid.
		/// </summary>
		public MonitoringRulePoco CreateSecurityMonitoringRule() {
			// DateStart uses local DateTime.Now, not UTC.
			var newRule = new MonitoringRulePoco() {
				Guid = MonitoringDefaultRules.SecurityGuid,
				Name = "Security Rule",
				Enabled = true,
				DateStart = DateTime.Now,
				AlertLevel = MonitorRuleAlertLevel.ALERT,
				FrequencyUnit = MonitorRuleFrequencyUnit.Hours,
				FrequencyValue = 15,
				DeviceFailureFrequencyUnit = MonitorRuleFrequencyUnit.Hours,
				DeviceFailureFrequencyValue = 16,
				EvaluateOr = true,
				TypeAlert = MonitorRuleTypeAlert.SecurityFailure
			};

			//creation anti-virus monitoring
			var antivirus = new ConditionTriggerPoco() {
				Operator = OperatorTrigger.EQUAL,
				Params = "Antivirus",
				Property = "sys.dev.security",
				Value = WSC_SECURITY_PROVIDER_HEALTH.POOR.ToString(),
				Invert = false,
				Guid = Guid.NewGuid(),
				CheckFrequency = 0,
				FrequencyUnit = MonitorRuleFrequencyUnit.Hours,
				NbOfCheckingTrigger = 1,
			};
			newRule.ConditionTriggers.Add(antivirus);

			//creation anti-spyware monitoring
			var antispyware = new ConditionTriggerPoco() {
				Operator = OperatorTrigger.EQUAL,
				Params = "Antispyware",
				Property = "sys.dev.security",
				Value = WSC_SECURITY_PROVIDER_HEALTH.POOR.ToString(),
				Invert = false,
				Guid = Guid.NewGuid(),
				CheckFrequency = 0,
				FrequencyUnit = MonitorRuleFrequencyUnit.Hours,
				NbOfCheckingTrigger = 1,
			};
			newRule.ConditionTriggers.Add(antispyware);

			//creation autoupdate monitoring
			var autoUpdate = new ConditionTriggerPoco() {
				Operator = OperatorTrigger.EQUAL,
				Params = "AutoUpdate",
				Property = "sys.dev.security",
				Value = WSC_SECURITY_PROVIDER_HEALTH.POOR.ToString(),
				Invert = false,
				Guid = Guid.NewGuid(),
				CheckFrequency = 0,
				FrequencyUnit = MonitorRuleFrequencyUnit.Hours,
				NbOfCheckingTrigger = 1,
			};
			newRule.ConditionTriggers.Add(autoUpdate);

			//creation firewall monitoring
			var firewall = new ConditionTriggerPoco() {
				Operator = OperatorTrigger.EQUAL,
				Params = "Firewall",
				Property = "sys.dev.security",
				Value = WSC_SECURITY_PROVIDER_HEALTH.POOR.ToString(),
				Invert = false,
				Guid = Guid.NewGuid(),
				CheckFrequency = 0,
				FrequencyUnit = MonitorRuleFrequencyUnit.Hours,
				NbOfCheckingTrigger = 1,
			};
			newRule.ConditionTriggers.Add(firewall);

			//creation internet settings monitoring
			var internetSettings = new ConditionTriggerPoco() {
				Operator = OperatorTrigger.EQUAL,
				Params = "InternetSettings",
				Property = "sys.dev.security",
				Value = WSC_SECURITY_PROVIDER_HEALTH.POOR.ToString(),
				Invert = false,
				Guid = Guid.NewGuid(),
				CheckFrequency = 0,
				FrequencyUnit = MonitorRuleFrequencyUnit.Hours,
				NbOfCheckingTrigger = 1,
			};
			newRule.ConditionTriggers.Add(internetSettings);

			//creation uac control monitoring
			var uacControl = new ConditionTriggerPoco() {
				Operator = OperatorTrigger.EQUAL,
				Params = "UACControl",
				Property = "sys.dev.security",
				Value = WSC_SECURITY_PROVIDER_HEALTH.POOR.ToString(),
				Invert = false,
				Guid = Guid.NewGuid(),
				CheckFrequency = 0,
				FrequencyUnit = MonitorRuleFrequencyUnit.Hours,
				NbOfCheckingTrigger = 1,
			};
			newRule.ConditionTriggers.Add(uacControl);

			//save new default monitoring rule
			this.transaction.Session.Save(newRule);

			// The returned instance is the one passed to Session.Save.
			return newRule;
		}

		/// <summary> We store the health rule guid in the database
		/// so we can't hard write the guid of the rule in the program,
		/// instead we must check if in the database rule guid exist
		/// </summary>
		/// <returns>if monitroing health rule exist</returns>
		public bool HealthMontoringRuleExist() {
			bool health = false;
			var rule = this.factory.CreateDaoMonitoringRule(this.transaction).Get(MonitoringDefaultRules.HealthGuid);
			if (rule != null) {
				health = true;
			}
			return health;
		}

		/// <summary>
		/// Builds four triggers: free space on partition c below 10%, CPU and RAM above 80%, and
		/// disk drive health worded differently from OK. The CPU and RAM triggers use
		/// CheckFrequency 1 and NbOfCheckingTrigger 2, where the others use 0 and 1.
		/// </summary>
		public MonitoringRulePoco CreateHealthMonitoringRule() {
			var newRule = new MonitoringRulePoco() {
				Guid = MonitoringDefaultRules.HealthGuid,
				Name = "Health Rule",
				Enabled = true,
				DateStart = DateTime.Now,
				AlertLevel = MonitorRuleAlertLevel.ALERT,
				FrequencyUnit = MonitorRuleFrequencyUnit.Hours,
				FrequencyValue = 15,
				DeviceFailureFrequencyUnit = MonitorRuleFrequencyUnit.Hours,
				DeviceFailureFrequencyValue = 16,
				EvaluateOr = true,
				TypeAlert = MonitorRuleTypeAlert.HealthFailure
			};

			//creation partition monitoring
			var part = new ConditionTriggerPoco() {
				Operator = OperatorTrigger.PERCENT_LOWER,
				Property = "sys.partition.freespace",
				Params = "c",
				Value = "10%",
				Invert = false,
				Guid = Guid.NewGuid(),
				CheckFrequency = 0,
				FrequencyUnit = MonitorRuleFrequencyUnit.Hours,
				NbOfCheckingTrigger = 1,
			};
			newRule.ConditionTriggers.Add(part);

			//creation performance cpu monitoring
			var perfCpu = new ConditionTriggerPoco() {
				Operator = OperatorTrigger.PERCENT_GREATER,
				Property = "perfcpu",
				Value = "80%",
				Invert = false,
				Guid = Guid.NewGuid(),
				CheckFrequency = 1,
				FrequencyUnit = MonitorRuleFrequencyUnit.Hours,
				NbOfCheckingTrigger = 2,

			};
			newRule.ConditionTriggers.Add(perfCpu);

			//creation performance memory monitoring
			var perfMem = new ConditionTriggerPoco() {
				Operator = OperatorTrigger.PERCENT_GREATER,
				Property = "perfram",
				Value = "80%",
				Invert = false,
				Guid = Guid.NewGuid(),
				CheckFrequency = 1,
				FrequencyUnit = MonitorRuleFrequencyUnit.Hours,
				NbOfCheckingTrigger = 2,

			};
			newRule.ConditionTriggers.Add(perfMem);

			//creation hard drive status monitoring
			var hDDStatus = new ConditionTriggerPoco() {
				Operator = OperatorTrigger.WORDING_DIFFERENT,
				Property = "sys.diskdrive.health",
				Value = "OK",
				Invert = false,
				Guid = Guid.NewGuid(),
				CheckFrequency = 0,
				FrequencyUnit = MonitorRuleFrequencyUnit.Hours,
				NbOfCheckingTrigger = 1,

			};
			newRule.ConditionTriggers.Add(hDDStatus);

			//save new default monitoring rule
			this.transaction.Session.Save(newRule);

			return newRule;
		}

		#endregion Business methods


		#region Variables
		//Dao Factory and Transaction

		public readonly static Guid SecurityGuid = new Guid("93EB4A2D-3447-4E23-AA27-BED1AEC10443");

		/// <summary>
		/// Existence checks here and recipe matching in APDefaultPolicies look rules up by these
		/// Guids, so changing either value leaves previously saved rules unfound.
		/// </summary>
		public readonly static Guid HealthGuid = new Guid("B0FE52D5-CA12-4BA6-BB7C-63DD19B2FD38");

		/// <summary>
		/// The factory is used only for lookups; the Create methods save through
		/// transaction.Session instead of a DAO.
		/// </summary>
		private DaoFactory factory;

		private DaoTransaction transaction;
		#endregion Variables
	}
}
