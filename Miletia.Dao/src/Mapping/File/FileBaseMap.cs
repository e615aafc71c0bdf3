using FluentNHibernate.Mapping;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.File;

namespace Miletia.Dao.Mapping.File
{
    /// <summary>
    /// Root of the file hierarchy; each subclass joins its own table on FileBasePoco_id.
    /// </summary>
    internal sealed class FileBaseMap : ClassMap<FileBasePoco>
    {
        public FileBaseMap()
        {
            Table("wp_file");
            Id(x => x.Id);
            Map(x => x.Guid).CustomType<StringBackedGuidUserType>().Not.Nullable().Unique();
            Map(x => x.Filename);
            Map(x => x.Description);
            Map(x => x.DateCreated).AsDateTime();
            Map(x => x.Size);
            Map(x => x.TotalSize);
            Map(x => x.Type);
            Map(x => x.Available);
            Map(x => x.Checksum);
            HasManyToMany(x => x.Commands).Table("wp_file_task_command").ParentKeyColumn("FileBasePoco_id").ChildKeyColumn("task_command_Id").LazyLoad();
            HasMany(x => x.MonitoringConditions).KeyColumn("FileBasePoco_id").Inverse().LazyLoad();
        }
    }
}
