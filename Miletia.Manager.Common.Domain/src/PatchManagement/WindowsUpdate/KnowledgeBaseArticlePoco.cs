using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate
{
    /// <summary>
    /// A knowledge-base article name (KB number) referenced by updates.
    /// </summary>
    public class KnowledgeBaseArticlePoco : Entity
    {
        public virtual string Name { get; set; }
    }
}
