using Miletia.Dao.Mapping.Config.ReadOnly;
using Miletia.Manager.Common.Domain.File.ReadOnly;

namespace Miletia.Dao.Mapping.File.ReadOnly
{
    /// <summary>
    /// Agents with the command responses sent to them, for the file views.
    /// </summary>
    internal sealed class FileAgentViewMap : AgentEnrolledBaseMap<FileAgentViewPoco>
    {
        public FileAgentViewMap()
        {
            HasMany(x => x.Files).KeyColumn("Agent_Id").ReadOnly().LazyLoad();
        }
    }
}
