/*
 * References list whose header text is the localized conformity blocking-condition description.
 */
using Miletia.Common.Utils;

namespace Miletia.Manager.Common.Modals.RemoveItemModal.Conformity
{
    public class ConformityBlockingReferencesList : RemoveDependentItemsReferencesList
    {
        public override string Description => Localization.Instance["Conformity_BlockingElements_BlockingCondition"];
    }
}
