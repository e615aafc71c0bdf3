/*
 * Keeps hidden recipes that deploy the default security and health monitoring rules. Each public
 * method passes one of the two fixed Guids from MonitoringDefaultRules to a private helper. That
 * helper first loads the monitoring rule by the Guid, through the DAO factory and in the
 * transaction given at construction; when the rule is absent, nothing is found, created or
 * deleted. Recipes are matched by their DeployRuleAction's RuleId against the rule's database Id,
 * not its Guid. The monitoring rule must therefore be stored before CreateSecurityRecipe or
 * CreateHealthRecipe is called, or they return null.
 */
using System;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Manager.AutomaticPolicies.Action;
using Miletia.Manager.AutomaticPolicies.Tools;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Web.Manager.Configuration.Monitoring;

namespace Miletia.Web.Manager.Configuration.AutomaticPolicies {
	public class APDefaultPolicies {
		#region Object handling methods

		public APDefaultPolicies(DaoFactory daofactory, DaoTransaction daoTransaction) {
			this.daoFactory = daofactory;
			this.daoTransaction = daoTransaction;
		}

		#endregion Object handling methods

		#region Methods called by controllers

		public Boolean AutomaticPolicySecurityExists() {
			return this.AutomaticPolicyExists(MonitoringDefaultRules.SecurityGuid);
		}

		public Boolean AutomaticPolicyHealthExists() {
			return this.AutomaticPolicyExists(MonitoringDefaultRules.HealthGuid);
		}

		public RecipePoco CreateSecurityRecipe() {
			return this.CreateRecipe(MonitoringDefaultRules.SecurityGuid);
		}

		public void DeleteSecurityRecipe() {
			this.DeleteRecipe(MonitoringDefaultRules.SecurityGuid);
		}

		public RecipePoco CreateHealthRecipe() {
			return this.CreateRecipe(MonitoringDefaultRules.HealthGuid);
		}

		public void DeleteHealthRecipe() {
			this.DeleteRecipe(MonitoringDefaultRules.HealthGuid);
		}

		#endregion Methods called by controllers

		#region Tools methods

		/// <summary> 
		/// Check if the automatic policy exists in the database
		/// </summary>
		/// <param name="ruleGuid">the gui a the monitoring rule</param>
		/// <returns>true if a policy exists with the associate monitoring rule</returns>
		private Boolean AutomaticPolicyExists(Guid ruleGuid) {
			var exist = false;
			// The Guid lookup only resolves the rule's Id, which is what deploy actions store.
			var rule = this.daoFactory.CreateDaoMonitoringRule(daoTransaction).Get(ruleGuid);
			if (rule != null) {
				// Visible and hidden recipes both count here, whereas DeleteRecipe only removes
				// hidden ones.
				foreach (var recipe in this.daoFactory.CreateDaoRecipe(this.daoTransaction).GetAllWithDeployRule()) {
					// The as cast yields null for recipes whose settings are another action type,
					// so those are skipped instead of throwing.
					var deployRuleAction = (recipe.ActionSetting.Settings as DeployRuleAction);
					if (deployRuleAction != null && deployRuleAction.RuleId == rule.Id) {
						exist = true;
						break;
					}
				}
			}
			return exist;
		}

		/// <summary> 
		/// Create the recipe and save it, return it.
		/// </summary>
		/// <param name="ruleGuid">the gui of the monitoring rule</param>
		/// <returns>automatic policy recipe</returns>
		private RecipePoco CreateRecipe(Guid ruleGuid) {
			RecipePoco result = null;
			var rule = this.daoFactory.CreateDaoMonitoringRule(daoTransaction).Get(ruleGuid);
			if (rule != null) {
				var daoRecipe = this.daoFactory.CreateDaoRecipe(this.daoTransaction);

				var enrolledTrigger = AutomaticPoliciesTools.GetTrigEnrolled();
				var deployRuleAction = AutomaticPoliciesTools.GetActDeployRule(rule.Id);
				result = AutomaticPoliciesTools.CreateRecipePoco(enrolledTrigger, deployRuleAction, true);
				// Hidden is set before Save so the stored recipe carries it; DeleteRecipe later
				// removes only hidden recipes.
				result.Hidden = true;
				daoRecipe.Save(result);
			}
			return result;
		}

		/// <summary> 
		/// Delete the recipe associate with the ruleGuid
		/// </summary>
		/// <param name="ruleGuid">the gui of the monitoring rule</param>
		private void DeleteRecipe(Guid ruleGuid) {
			var rule = this.daoFactory.CreateDaoMonitoringRule(daoTransaction).Get(ruleGuid);
			if (rule != null) {
				var daoRecipe = this.daoFactory.CreateDaoRecipe(this.daoTransaction);
				foreach (var recipe in daoRecipe.GetAllWithDeployRule()) {
					if (recipe.Hidden) {
						var deployRuleAction = (recipe.ActionSetting.Settings as DeployRuleAction);
						if (deployRuleAction != null && deployRuleAction.RuleId == rule.Id) {
							daoRecipe.Delete(recipe);
							// Only the first hidden match is deleted; any duplicate hidden recipes
							// for the same rule remain.
							break;
						}
					}
				}
			}
		}

		#endregion Tools methods

		#region Variables

		private DaoFactory daoFactory;

		private DaoTransaction daoTransaction;
		#endregion Variables
	}
}
