/*
 * Maps an auto-download record to wp_autodownload. The record links an agent to a task and carries
 * queue and download counters, a creation date, an agent identifier, an IP address and a hostname.
 */
using FluentNHibernate.Mapping;
using System;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Dao.Mapping.WebManager
{
    public class AutoDownloadMap : ClassMap<AutoDownloadPoco>
    {
        private const string suffixe = "autodownload";

        public AutoDownloadMap()
        {
            Table("wp_autodownload");

            Id((x) => x.Id);

            // Agent and task ids are declared NOT NULL, so a record can't be stored without both.
            Map((x) => x.AgentId).Not.Nullable();
            Map((x) => x.TaskId).Not.Nullable();

            Map((x) => x.GetTaskQueueCounter);
            Map((x) => x.DownloadCounter);

            SchemaUtils.CustomDateTime(Map((x) => x.CreationDate));
            // The default is wrapped in single quotes so that the generated DDL receives it as a
            // SQL string literal.
            SchemaUtils.CustomGuid(Map((x) => x.AgentIdentifier)).Default(string.Format("'{0}'", Guid.Empty));

            Map((x) => x.IpAddress);
            Map((x) => x.Hostname);
        }
    }
}
