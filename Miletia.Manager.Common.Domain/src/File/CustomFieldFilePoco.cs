/*
 * A file entry that also carries the agent custom fields linked to it.
 */
using System;
using System.Collections.Generic;
using Miletia.Manager.Common.Domain.Inventory.CustomField;

namespace Miletia.Manager.Common.Domain.File
{
    [Serializable]
    public class CustomFieldFilePoco : FileBasePoco
    {
        public virtual IList<CustomFieldAgentPoco> CustomFieldsAgent { get; set; }
    }
}
