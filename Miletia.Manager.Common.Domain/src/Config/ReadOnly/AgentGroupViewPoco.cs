/*
 * A view of an agent in its group. It adds enrolment state, removed flag, licence kind, inventory
 * id and an application list to AgentGroupBasePoco. The class and its Apps list are both marked
 * NotReportingExportable.
 */
using System;
using System.Collections.Generic;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Inventory;

namespace Miletia.Manager.Common.Domain.Config.ReadOnly
{
    [Serializable]
    [NotReportingExportable]
    public class AgentGroupViewPoco : AgentGroupBasePoco
    {
        public virtual EnrollementState EnrollementState { get; set; }
        public virtual bool Removed { get; set; }
        public virtual LicenseType License { get; set; }
        public virtual int InventoryId { get; set; }

        [NotReportingExportable]
        public virtual IList<ApplicationGlobalPoco> Apps { get; set; }
    }
}
