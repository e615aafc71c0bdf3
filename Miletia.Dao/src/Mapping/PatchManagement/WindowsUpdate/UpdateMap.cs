using FluentNHibernate.Mapping;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate;

namespace Miletia.Dao.Mapping.PatchManagement.WindowsUpdate
{
	/// <summary>
	/// A Windows update known by the manager, shared by every agent that reports it.
	/// </summary>
	internal sealed class UpdateMap : ClassMap<UpdatePoco>
	{
		public UpdateMap()
		{
			Table("wp_pm_wu_update");
			Id(x => x.Id);
			Map(x => x.Identifier).Not.Nullable().Unique();
			Map(x => x.AutoSelect);
			Map(x => x.AutoDownload);
			Map(x => x.AutoSelection);
			Map(x => x.EulaAccepted);
			Map(x => x.DeploymentAction);
			Map(x => x.InstallationCanRequestUserInput);
			Map(x => x.InstallationImpact);
			Map(x => x.InstallationRebootBehavior);
			Map(x => x.IsMandatory);
			Map(x => x.IsUninstallable);
			Map(x => x.LastDeploymentChangeTime).AsUtcDateTime();
			Map(x => x.RebootRequired);
			Map(x => x.Severity);
			Map(x => x.UpdateType);
			Map(x => x.UninstallationCanRequestUserInput);
			Map(x => x.UninstallationImpact);
			Map(x => x.UninstallationRebootBehavior);
			HasManyToMany(x => x.Categories).Table("wp_pm_wu_update_category").ParentKeyColumn("Update_id").ChildKeyColumn("Category_id").Cascade.SaveUpdate();
			HasManyToMany(x => x.KnowledgeBaseArticles).Table("wp_pm_wu_update_kb").ParentKeyColumn("Update_id").ChildKeyColumn("KnowledgeBaseArticle_id").Cascade.SaveUpdate();
			HasManyToMany(x => x.CommonVulnerabilitiesAndExposures).Table("wp_pm_wu_update_cve").ParentKeyColumn("Update_id").ChildKeyColumn("Cve_id").Cascade.SaveUpdate();
			HasManyToMany(x => x.SupersededUpdates).Table("wp_pm_wu_update_supersedence").ParentKeyColumn("Superseding_id").ChildKeyColumn("Superseded_id");
			HasManyToMany(x => x.SupersedingUpdates).Table("wp_pm_wu_update_supersedence").ParentKeyColumn("Superseded_id").ChildKeyColumn("Superseding_id").Inverse();
		}
	}
}
