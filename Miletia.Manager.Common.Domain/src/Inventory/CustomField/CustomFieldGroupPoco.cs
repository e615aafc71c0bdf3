/*
 * A custom-field value attached to a manual group instead of an agent.
 */
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.Manager.Common.Domain.Inventory.CustomField
{
    public class CustomFieldGroupPoco : CustomFieldValuePoco
    {
        public virtual GroupManual Group { get; set; }
    }
}
