/*
 * Top-level model for a removal dialog: the item's id and name, subclass-supplied title and
 * description, and blocking groups starting as an empty list.
 */
using System.Collections.Generic;

namespace Miletia.Manager.Common.Modals.RemoveItemModal
{
    public abstract class RemoveDependentItemsModel
    {
        public abstract string Description { get; }
        public abstract string Title { get; }

        public List<RemoveDependentItemsDetails> BlockingElementsGroup { get; set; }
        public string Name { get; set; }
        public int Id { get; set; }

        public RemoveDependentItemsModel()
        {
            BlockingElementsGroup = new List<RemoveDependentItemsDetails>();
        }
    }
}
