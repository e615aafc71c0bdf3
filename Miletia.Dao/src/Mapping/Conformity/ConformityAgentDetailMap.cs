using System;
using Miletia.Dao.Mapping.Config.ReadOnly;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Conformity.ReadOnly;

namespace Miletia.Dao.Mapping.Conformity
{
    /// <summary>
    /// Enrolled, licensed agents not removed, as listed in the conformity details.
    /// </summary>
    internal sealed class ConformityAgentDetailMap : AgentEnrolledBaseMap<ConformityAgentDetailPoco>
    {
        public ConformityAgentDetailMap()
        {
            Where(String.Format("Licence = {0} AND Removed = 0 AND EnrollementState = {1}",
                ((int)LicenseType.Full).ToString(),
                ((int)EnrollementState.Enrolled).ToString()));
        }
    }
}
