using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Dao.Mapping.Config
{
    /// <summary>
    /// Per-agent transfer speed limits.
    /// </summary>
    internal sealed class FileTransferConfigurationMap : ClassMap<FileTransferConfigurationPoco>
    {
        public FileTransferConfigurationMap()
        {
            Table("wp_file_transfer_configuration");
            Id(x => x.Id);
            References(x => x.Agent).Column("Agent_Id").Unique();
            Map(x => x.DirectSpeedDownloadLimit);
            Map(x => x.DirectSpeedUploadLimit);
            Map(x => x.DirectGlobalSpeedDownloadLimit);
            Map(x => x.DirectGlobalSpeedUploadLimit);
        }
    }
}
