/*
 * Describes one entity that blocks a removal: its id, name, description, whether it or its details
 * can be removed, and the list of conditions that reference the item. Subclasses fix the two
 * action paths and the not-removable text. BlockingElementsGroup starts as an empty list and holds
 * RemoveDependentItemsDetails, which in turn hold more details, so groups and details can nest as
 * a tree.
 */
using System.Collections.Generic;

namespace Miletia.Manager.Common.Modals.RemoveItemModal
{
    public abstract class RemoveDependentDetail
    {
        public abstract string DeleteAction { get; }
        public abstract string DeleteReferencesAction { get; }
        public abstract string NotRemovableText { get; }

        public bool Removable { get; set; }
        public int ItemId { get; set; }
        public string EntityName { get; set; }
        public string EntityDescription { get; set; }
        public RemoveDependentItemsReferencesList ReferencesList { get; set; }
        public bool DetailsRemovable { get; set; }
        public List<RemoveDependentItemsDetails> BlockingElementsGroup { get; set; }

        public RemoveDependentDetail()
        {
            BlockingElementsGroup = new List<RemoveDependentItemsDetails>();
        }
    }
}
