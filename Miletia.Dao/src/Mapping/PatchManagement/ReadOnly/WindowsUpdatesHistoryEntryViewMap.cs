/*
 * Reads Windows Update history entries from wp_pm_wu_agent_history_entry as a read-only entity, so
 * loaded entries are never written back.
 */
using FluentNHibernate.Mapping;
using NHibernate.Type;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.PatchManagement.ReadOnly;

namespace Miletia.Dao.Mapping.PatchManagement.ReadOnly
{
    public class WindowsUpdatesHistoryEntryViewMap : ClassMap<WindowsUpdatesHistoryEntryViewPoco>
    {
        public WindowsUpdatesHistoryEntryViewMap()
        {
            ReadOnly();
            Table("wp_pm_wu_agent_history_entry");

            Id(x => x.Id);

            Map(x => x.Title);
            Map(x => x.Description);
            Map(x => x.SupportUrl);
            Map(x => x.KBArticle);

            // UtcDateTimeType marks each loaded Date as UTC.
            Map(x => x.Date).CustomType<UtcDateTimeType>();

            Map(x => x.Operation);
            Map(x => x.ResultCode);
            // Category is required. Default gives the column a default of "0", since
            // string.Format("{0}", 0) yields "0".
            Map(x => x.Category)
                .Not.Nullable()
                .AsCustomInt()
                .Default(string.Format("{0}", 0));
        }
    }
}
