using System.Collections.Generic;
using Miletia.Manager.Common.Models;

namespace  Miletia.Manager.Common.Models
{
    /// <summary>
    /// Information needed to show rule informations
    /// </summary>
    public class JsonRuleEditionModel
    {
        /// <summary>
        /// Rule Id
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Rule name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Description
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Tree of triggers actions and conditions
        /// </summary>
        public ListOfItemsForRuleEditionModel TriggersList { get; set; }

        /// <summary>
        /// List of actions
        /// </summary>
        public ListOfItemsForRuleEditionModel ActionsList { get; set; }

        /// <summary>
        /// List of conditions
        /// </summary>
        public ListOfItemsForRuleEditionModel ConditionsList { get; set; }

        /// <summary>
        /// Rule enabled
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// List of application in groups
        /// </summary>
        public IList<int> ApplicationField { get; set; }

        /// <summary>
        /// Information on the group to which the rule belongs
        /// </summary>
        public RuleEditionFilter RuleEditionFilters { get; set; }

        /// <summary>
        /// Tree selector on the Rule
        /// </summary>
        public string TreeId { get; set; }

        /// <summary>
        /// Warn the rule
        /// </summary>
        public bool Warn { get; set; }

        /// <summary>
        /// Construct Json model for rule edition
        /// </summary>
        public JsonRuleEditionModel()
        {
            // Starts empty rather than null so callers can add group ids without a null check.
            this.ApplicationField = new List<int>();
            // Default tree selector; callers that render a different tree must overwrite it after
            // construction.
            this.TreeId = "tvAutomaticPolicy";
        }
    }
}
