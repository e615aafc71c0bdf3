/*
 * A file entry that also links to one command response.
 */
using System;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Manager.Common.Domain.File
{
    [Serializable]
    public class FileAgentPoco : FileBasePoco
    {
        public virtual CommandResponsePoco Response { get; set; }
    }
}
