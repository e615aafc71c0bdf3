using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate;

namespace Miletia.Dao.Mapping.PatchManagement.WindowsUpdate
{
	internal sealed class KnowledgeBaseArticleMap : ClassMap<KnowledgeBaseArticlePoco>
	{
		public KnowledgeBaseArticleMap()
		{
			Table("wp_pm_wu_kb");
			Id(x => x.Id);
			Map(x => x.Name).Length(64).Not.Nullable().Unique();
		}
	}
}
