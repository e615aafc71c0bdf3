/*
 * Stores the engine-file subclass in table wp_file_engine, with its unique file name, version,
 * folder and enabled flag as columns named after the properties.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.File;

namespace Miletia.Dao.Mapping.File
{
    internal sealed class FileEngineMap : SubclassMap<FileEnginePoco>
    {
        private const string suffixe = "file_engine";

        public FileEngineMap()
        {
            Table("wp_file_engine");
            Map(x => x.UniqueFileName);
            Map(x => x.FileVersion);
            Map(x => x.FolderName);
            Map(x => x.Enabled);
        }
    }
}
