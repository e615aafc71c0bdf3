using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Tasks.ReadOnly;

namespace Miletia.Dao.Mapping.File.ReadOnly
{
    /// <summary>
    /// Command responses with the agent file they carried, if any.
    /// </summary>
    internal sealed class FileResponseViewMap : ClassMap<FileResponseViewPoco>
    {
        public FileResponseViewMap()
        {
            ReadOnly();
            Table("wp_task_command_response");
            Id(x => x.Id);
            Map(x => x.ResponseState);
            References(x => x.File).Formula("(SELECT fa_.FileBasePoco_id FROM wp_file_agent fa_ WHERE fa_.Response_Id = Id)");
        }
    }
}
