using System.Collections.Generic;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.Inventory.CustomField;

namespace Miletia.Manager.Common.Domain.Inventory.ReadOnly
{
    /// <summary>
    /// Read-only view of an enrolled agent together with its custom fields.
    /// </summary>
    public class CustomFieldViewPoco : AgentEnrolledBasePoco
    {
        public virtual IList<CustomFieldPoco> CustomFields { get; set; }

        /// <summary>
        /// GroupLevel1, or 0 for a device in no group: the never-null key CustomFields is read by.
        /// </summary>
        public virtual int GroupLevel1Key { get; set; }
    }
}
