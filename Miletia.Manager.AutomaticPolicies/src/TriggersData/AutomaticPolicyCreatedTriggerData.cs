/*
 * Carries a newly created recipe with its recipe id and Hidden flag. TriggerType always returns
 * AutomaticPolicyCreated, and because it has no backing field it is not part of the serialized
 * state.
 */
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using System;

namespace Miletia.Manager.AutomaticPolicies.TriggersData
{
    [Serializable]
    public class AutomaticPolicyCreatedTriggerData : IRecipeTriggerData
    {
        #region Public Properties

        public int RecipeId { get; set; }
        public bool Hidden { get; set; }

        public TriggerType TriggerType
        {
            get { return TriggerType.AutomaticPolicyCreated; }
        }

        public RecipePoco Recipe { get; set; }

        #endregion
    }
}
