using System;
using System.Collections.Generic;
using Miletia.Common.PatchManagement.WindowsUpdate;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate
{
    /// <summary>
    /// A Windows update known to the manager, shared by every agent that reports it. The lists
    /// start empty; texts live in WindowsUpdateLocalizationPoco per culture.
    /// </summary>
    public class UpdatePoco : Entity
    {
        public UpdatePoco()
        {
            Categories = new List<WindowsUpdateCategoryPoco>();
            KnowledgeBaseArticles = new List<KnowledgeBaseArticlePoco>();
            CommonVulnerabilitiesAndExposures = new List<CommonVulnerabilityExposurePoco>();
            SupersededUpdates = new List<UpdatePoco>();
            SupersedingUpdates = new List<UpdatePoco>();
        }

        public virtual Guid Identifier { get; set; }

        public virtual bool AutoSelect { get; set; }

        public virtual AutoDownloadMode AutoDownload { get; set; }

        public virtual AutoSelectionMode AutoSelection { get; set; }

        public virtual bool EulaAccepted { get; set; }

        public virtual DeploymentAction DeploymentAction { get; set; }

        public virtual bool InstallationCanRequestUserInput { get; set; }

        public virtual InstallationImpact InstallationImpact { get; set; }

        public virtual InstallationRebootBehavior InstallationRebootBehavior { get; set; }

        public virtual bool IsMandatory { get; set; }

        public virtual bool IsUninstallable { get; set; }

        public virtual DateTime LastDeploymentChangeTime { get; set; }

        public virtual bool? RebootRequired { get; set; }

        public virtual MSRCSeverity Severity { get; set; }

        public virtual UpdateType UpdateType { get; set; }

        public virtual bool? UninstallationCanRequestUserInput { get; set; }

        public virtual InstallationImpact? UninstallationImpact { get; set; }

        public virtual InstallationRebootBehavior? UninstallationRebootBehavior { get; set; }

        public virtual IList<WindowsUpdateCategoryPoco> Categories { get; set; }

        public virtual IList<KnowledgeBaseArticlePoco> KnowledgeBaseArticles { get; set; }

        public virtual IList<CommonVulnerabilityExposurePoco> CommonVulnerabilitiesAndExposures { get; set; }

        public virtual IList<UpdatePoco> SupersededUpdates { get; set; }

        public virtual IList<UpdatePoco> SupersedingUpdates { get; set; }
    }
}
