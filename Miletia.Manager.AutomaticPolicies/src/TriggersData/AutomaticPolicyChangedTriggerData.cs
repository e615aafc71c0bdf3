/*
 * Carries a recipe change with both the previous and the current recipe. Its trigger kind is fixed
 * to AutomaticPolicyChanged by a getter-only property.
 */
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using System;

namespace Miletia.Manager.AutomaticPolicies.TriggersData
{
    [Serializable]
    public class AutomaticPolicyChangedTriggerData : IRecipeTriggerData
    {
        #region Public Properties

        public int RecipeId { get; set; }
        public bool Hidden { get; set; }

        public TriggerType TriggerType
        {
            get { return TriggerType.AutomaticPolicyChanged; }
        }

        /// <summary>
        /// Holds the state before the change, while Recipe holds the state after, so both travel in
        /// one serializable object.
        /// </summary>
        public RecipePoco OldRecipe { get; set; }
        public RecipePoco Recipe { get; set; }

        #endregion
    }
}
