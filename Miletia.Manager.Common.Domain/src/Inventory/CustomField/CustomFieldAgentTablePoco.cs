/*
 * A custom-field row for a table view. Unlike CustomFieldValuePoco, it holds the field and file as
 * plain int ids rather than object references.
 */
using System;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Manager.Common.Domain.Inventory.CustomField
{
    [Serializable]
    public class CustomFieldAgentTablePoco : Entity
    {
        public virtual int CustomFieldId { get; set; }
        public virtual string Value { get; set; }
        public virtual int FileId { get; set; }
    }
}
