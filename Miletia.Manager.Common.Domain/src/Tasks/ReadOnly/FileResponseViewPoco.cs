using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.File;

namespace Miletia.Manager.Common.Domain.Tasks.ReadOnly
{
    /// <summary>
    /// Aggregate class to get informations on file acquisition statuses
    /// </summary>
    public class FileResponseViewPoco : Entity
    {
        /// <summary>
        /// Gets or sets the state of the "acquisition" of the file by an agent.
        /// </summary>
        public virtual TaskPoco.TaskResponseState ResponseState { get; set; }

        /// <summary>
        /// Gets or sets the information about the file.
        /// </summary>
        public virtual FileAgentPoco File { get; set; }
    }
}
