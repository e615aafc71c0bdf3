using System;
using System.Collections.Generic;
using Miletia.Common.Web;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Controllers.Web.Common.Data
{
    /// <summary>
    /// Per-user web session state, on top of the global session data.
    /// </summary>
    public class DataSession : GlobalDataSession
    {
        public bool SelectAllAgent { get; set; }

        public TaskPoco CurrentTaskWeb { get; set; }

        /// <summary>
        /// Whether or not at least one value in the template changed.
        /// </summary>
        public bool TemplateChanged { get; set; }

        /// <summary>
        /// Whether or not the template is locked for further modification.
        /// When the template is locked, then the user can take the template as it is, or exit without saving.
        /// Editing is still possible, but his changes will be forgotten.
        /// </summary>
        public bool TemplateLocked { get; set; }

        /// <summary>
        /// Filter values kept between requests, keyed by filter field name.
        /// </summary>
        public Dictionary<string, object> apFilter { get; set; }

        public Dictionary<string, object> ruleFilter { get; set; }

        /// <summary>
        /// The selection made when using multiselect targeting the devices page.
        /// </summary>
        public IList<Guid> DevicesOverviewSelection { get; set; }

        /// <summary>
        /// The currently selected android enterprise.
        /// </summary>
        public Guid? AndroidEnterprise { get; set; }

        /// <summary>
        /// The selection list is created here so it is never null on a new session.
        /// </summary>
        public DataSession()
        {
            DevicesOverviewSelection = new List<Guid>();
        }

        /// <summary>
        /// The currently selected device.
        /// </summary>
        public Guid? BreadcrumbAgent { get; set; }

        /// <summary>
        /// The currently selected group.
        /// </summary>
        public int? BreadcrumbGroup { get; set; }
    }
}
