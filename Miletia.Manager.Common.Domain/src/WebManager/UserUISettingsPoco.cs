using System.Runtime.Serialization;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.WebManager
{
    /// <summary>
    /// Page sizes for UI lists; nothing here sets defaults, so new settings hold zero for each
    /// size.
    /// </summary>
    [DataContract(Name = "uiSettings")]
    public class UserUISettingsPoco : Entity
    {
        #region members

        /// <summary>
        /// Number of encollment on List devices page
        /// </summary>
        public virtual int DevicesListPaging { get; set; }

        /// <summary>
        /// Number of histories on Task detail page
        /// </summary>
        public virtual int TaskHistoryPaging { get; set; }

        /// <summary>
        /// Number of tasks on Task list page
        /// </summary>
        public virtual int TaskPaging { get; set; }

        /// <summary>
        /// Number of commands on Task detail page
        /// </summary>
        public virtual int CommandPaging { get; set; }

        /// <summary>
        /// Number of incidents on incidents page
        /// </summary>
        public virtual int IncidentPaging { get; set; }

        /// <summary>
        /// Number of uploads traces elements
        /// </summary>
        public virtual int UploadPaging { get; set; }

        /// <summary>
        /// Number of downloads traces elements
        /// </summary>
        public virtual int DownloadPaging { get; set; }

        /// <summary>
        /// Number of agents custom fields shown in a page
        /// </summary>
        public virtual int AgentCustomFieldPaging { get; set; }

        #endregion
    }
}
