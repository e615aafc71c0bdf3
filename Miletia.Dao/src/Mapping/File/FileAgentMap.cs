using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.File;

namespace Miletia.Dao.Mapping.File
{
    /// <summary>
    /// File sent by an agent, linked to the command response that carried it.
    /// </summary>
    internal sealed class FileAgentMap : SubclassMap<FileAgentPoco>
    {
        public FileAgentMap()
        {
            Table("wp_file_agent");
            References(x => x.Response).Column("Response_Id");
        }
    }
}
