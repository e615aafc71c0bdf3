/*
 * A custom-field value that belongs to one agent. It reuses the field definition, text value and
 * file from CustomFieldValuePoco.
 */
using System;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.File;

namespace Miletia.Manager.Common.Domain.Inventory.CustomField
{
    [Serializable]
    public class CustomFieldAgentPoco : CustomFieldValuePoco
    {
        public virtual AgentPoco Agent { get; set; }
    }
}
