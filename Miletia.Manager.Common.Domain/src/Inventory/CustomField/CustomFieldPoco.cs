/*
 * The definition of a custom field: its type, name, description, a removal flag, a creation date,
 * and the manual groups it is granted to (through IGrantable).
 */
using System;
using System.Collections.Generic;
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.Manager.Common.Domain.Inventory.CustomField
{
    [Serializable]
    public class CustomFieldPoco : Common.Entity, Common.IGrantable
    {
        /// <summary>
        /// Starting GroupsGranted as an empty list lets callers add to it without a null check,
        /// unless a setter later assigns null.
        /// </summary>
        public CustomFieldPoco()
        {
            GroupsGranted = new List<GroupManual>();
        }

        public virtual CustomFieldType CustomFieldType { get; set; }
        public virtual string CustomFieldName { get; set; }
        public virtual string Description { get; set; }
        /// <summary>
        /// This type only stores the flag; nothing here filters on it.
        /// </summary>
        public virtual bool Removed { get; set; }
        public virtual IList<GroupManual> GroupsGranted { get; set; }
        public virtual DateTime CreateDate { get; set; }
    }
}
