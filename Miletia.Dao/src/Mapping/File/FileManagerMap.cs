using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.File;

namespace Miletia.Dao.Mapping.File
{
    /// <summary>
    /// File of the manager library, visible to the groups it is granted to.
    /// </summary>
    internal sealed class FileManagerMap : SubclassMap<FileManagerPoco>
    {
        public FileManagerMap()
        {
            Table("wp_file_manager");
            HasManyToMany(x => x.GroupsGranted).Table("wp_file_groups_granted").ParentKeyColumn("file_manager_id").ChildKeyColumn("group_manual_id").Cascade.SaveUpdate();
        }
    }
}
