/*
 * Holds one agent's custom field as a data object with settable properties, plus one read-only
 * flag that is computed from Value.
 */
using System;
using Miletia.Manager.Common.Domain.Inventory.CustomField;

namespace Miletia.Controllers.Web.Inventory.CustomField
{
    public class JsonAgentCustomField
    {
        public Int32 Id { get; set; }

        public Int32 AgentId { get; set; }

        public Int32? FileId { get; set; }
        
        public Boolean? FileAvailable { get; set; }

        public Int64? Size { get; set; }

        public Guid? Guid { get; set; }

        public String CustomFieldName { get; set; }

        public CustomFieldType CustomFieldType { get; set; }

        public String Description { get; set; }

        public String InheritedValue { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// Computed on every read and never stored: a null, empty or whitespace-only Value such as
        /// "  " gives false. The result is never null despite the nullable type, and InheritedValue
        /// is not taken into account.
        /// </summary>
        public Boolean? HasValue
        {
            get { return !String.IsNullOrWhiteSpace(Value); }
        }

        public CustomFieldType CustomFieldRawType { get; set; }
    }
}
