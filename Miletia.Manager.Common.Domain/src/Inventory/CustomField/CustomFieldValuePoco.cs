/*
 * The shared base for custom-field values. It ties one field definition to a text value and an
 * optional file, and the agent and group subclasses add the owner.
 */
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.File;
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.Manager.Common.Domain.Inventory.CustomField
{
    public class CustomFieldValuePoco : Entity
    {
        public virtual CustomFieldPoco CustomField { get; set; }
        public virtual string Value { get; set; }

        /// <summary>
        /// The file reference sits beside the string value, so a value may carry text, a file, or
        /// both.
        /// </summary>
        public virtual CustomFieldFilePoco File { get; set; }
    }
}
