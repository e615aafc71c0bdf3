using FluentNHibernate.Mapping;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Config.ReadOnly;

namespace Miletia.Dao.Mapping.Config.ReadOnly
{
    /// <summary>
    /// Read-only view over wp_agent holding the agent, group and enrolment columns that every
    /// dashboard and quick report shares; subclasses add their own filter and columns.
    /// </summary>
    internal abstract class AgentEnrolledBaseMap<T> : ClassMap<T> where T : AgentEnrolledBasePoco
    {
        protected AgentEnrolledBaseMap()
        {
            ReadOnly();
            Table("wp_agent");
            Id(x => x.Id);
            Map(x => x.AgentIdentifier);
            Map(x => x.MachineName);
            Map(x => x.OSFamily).Column("OperatingSystemFamily").AsEnum<OSFamily>();
            Map(x => x.Licence);
            Map(x => x.Removed);
            Map(x => x.EnrollementState);
            Map(x => x.Group).Column("Group_Id");
            Map(x => x.GroupLevel1).Column("GroupLevel1_Id").Default("0");
            Map(x => x.GroupLevel2).Column("GroupLevel2_Id").Default("0");
            Map(x => x.GroupLevel3).Column("GroupLevel3_Id").Default("0");
            Map(x => x.GroupLevel4).Column("GroupLevel4_Id").Default("0");
            Map(x => x.GroupLevel5).Column("GroupLevel5_Id").Default("0");
            Map(x => x.GroupLevel6).Column("GroupLevel6_Id").Default("0");
            Map(x => x.GroupLevel7).Column("GroupLevel7_Id").Default("0");
        }
    }
}
