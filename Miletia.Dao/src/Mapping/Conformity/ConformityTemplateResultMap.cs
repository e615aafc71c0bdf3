using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Conformity;

namespace Miletia.Dao.Mapping.Conformity
{
    /// <summary>
    /// Last compliance result of an agent for a template; the reporting SQL reads this table by
    /// AgentId and TemplateId.
    /// </summary>
    internal sealed class ConformityTemplateResultMap : ClassMap<ConformityTemplateResultPoco>
    {
        public ConformityTemplateResultMap()
        {
            Table("wp_conformity_template_results");
            Id(x => x.Id);
            Map(x => x.TemplateId).Index("conformity_result_template_index");
            Map(x => x.AgentId).Index("conformity_result_agent_index");
            Map(x => x.Compliant);
        }
    }
}
