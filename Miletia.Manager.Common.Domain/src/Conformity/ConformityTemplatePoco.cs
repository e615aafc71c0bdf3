/*
 * Describes a conformity template: its name, description, category and disabled flag, the property
 * rules it checks, and the manual groups granted access to it through IGrantable.
 */
using System.Collections.Generic;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Manager.Common.Domain.Conformity
{
    public class ConformityTemplatePoco : Entity, IGrantable
    {
        public virtual CategoryPoco Category { get; set; }

        public virtual string Description { get; set; }

        public virtual string Name { get; set; }

        public virtual bool Disabled { get; set; }

        public virtual IList<ConformityPropertyPoco> Properties { get; set; }

        public virtual IList<GroupManual> GroupsGranted { get; set; }

        /// <summary>
        /// Both lists start empty rather than null, so a new template can take rules or groups
        /// without creating the lists first.
        /// </summary>
        public ConformityTemplatePoco()
        {
            Properties = new List<ConformityPropertyPoco>();
            GroupsGranted = new List<GroupManual>();
        }
    }
}
