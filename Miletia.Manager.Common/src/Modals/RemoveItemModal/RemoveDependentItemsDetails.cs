/*
 * Groups blocking entities of one kind under localized labels supplied by subclasses.
 * BlockingElements starts empty so callers can add without a null check; HasNoUserRights is a
 * plain flag set by callers.
 */
using System.Collections.Generic;

namespace Miletia.Manager.Common.Modals.RemoveItemModal
{
    public abstract class RemoveDependentItemsDetails
    {
        public abstract string ItemsToRemoveDescription { get; }
        public abstract string RemoveBtnLocalization { get; }
        public abstract string RemoveReferencesLocalization { get; }

        public List<RemoveDependentDetail> BlockingElements { get; set; }
        public bool HasNoUserRights { get; set; }

        public RemoveDependentItemsDetails()
        {
            BlockingElements = new List<RemoveDependentDetail>();
        }
    }
}
