/*
 * Removal detail for a conformity template: fixed paths for deleting the template or only its
 * custom-field references, and localized text shown when it cannot be removed.
 */
using Miletia.Common.Utils;

namespace Miletia.Manager.Common.Modals.RemoveItemModal.Conformity
{
    public class ConformityBlockingDetail : RemoveDependentDetail
    {
        public override string DeleteAction => "/Conformity/DeleteConformityTemplate";

        public override string DeleteReferencesAction => "/Conformity/DeleteCustomFieldInConformity";
        
        public override string NotRemovableText => Localization.Instance["Conformity_BlockingElement_out_of_scope"];
    }
}
