/*
 * Read-only agent view adding the file responses, each pairing a file with its acquisition state.
 */
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.Tasks.ReadOnly;
using System.Collections.Generic;

namespace Miletia.Manager.Common.Domain.File.ReadOnly
{
    public class FileAgentViewPoco : AgentEnrolledBasePoco
    {
        public virtual IList<FileResponseViewPoco> Files { get; set; }
    }
}
