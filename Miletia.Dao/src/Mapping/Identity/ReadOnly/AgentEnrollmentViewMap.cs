using FluentNHibernate.Mapping;
using Miletia.Dao.Mapping.Inventory;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.Identity.ReadOnly;
using Miletia.Web.Server.Administration;

namespace Miletia.Dao.Mapping.Identity.ReadOnly
{
    /// <summary>
    /// Read-only projection of wp_agent_identity for enrollment screens; nothing is written through
    /// it.
    /// </summary>
    internal sealed class AgentEnrollmentViewMap : ClassMap<AgentEnrollmentViewPoco>
    {
        public AgentEnrollmentViewMap()
        {
            ReadOnly();
            Table("wp_agent_identity");

            Map(x => x.AgentIdentifier).Unique();
            
            References(x => x.Computer).Column("Computer_Id").Cascade.None();
            // Tag is joined on AgentIdentifier instead of a key column (read only, as Map(AgentIdentifier) writes it); ForeignKey("none") stops
            // schema generation from adding a constraint, and a missing tag leaves Tag null.
            References(x => x.Tag).Nullable().Column("AgentIdentifier").ForeignKey("none").PropertyRef("AgentIdentifier").Cascade.None().ReadOnly();
            
            Id(x => x.Id);
            Map(x => x.Hostname);
            Map(x => x.IpAddress);
            Map(x => x.MacAddress);
            Map(x => x.AgentVersion);
            Map(x => x.Failure);
            Map(x => x.Unenrolled).Default("0").Not.Nullable();
            Map(x => x.Removed).Default("0").Not.Nullable();

            SchemaUtils.CustomDateTime(Map(x => x.FirstViewDateTime)).Not.Nullable();
            SchemaUtils.CustomDateTime(Map(x => x.LastViewDateTime)).Not.Nullable();
        }
    }
}
