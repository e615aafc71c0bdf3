/*
 * A table-view row joining an agent's group view to its list of custom-field values, its manual
 * group, IP address, licence, enrollment state and removal flag.
 */
using System;
using System.Collections.Generic;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.File;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Manager.Common.Domain.Inventory.CustomField
{
    [Serializable]
    public class CustomFieldTablePoco : Common.Entity
    {
        public virtual AgentGroupViewPoco AgentGroupView { get; set; }
        /// <summary>
        /// No constructor sets this list, so it stays null until assigned. Readers must expect
        /// null, unlike GroupsGranted on CustomFieldPoco.
        /// </summary>
        public virtual IList<CustomFieldAgentTablePoco> AgentCustomField { get; set; }
        public virtual GroupManual Group { get; set; }
        public virtual string IpAddress { get; set; }
        public virtual bool Removed { get; set; }
        public virtual LicenseType Licence { get; set; }
        public virtual EnrollementState EnrollementState { get; set; }
    }
}
