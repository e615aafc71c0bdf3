/*
 * Maps page sizes for the UI's lists to wp_user_ui_settings.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Dao.Mapping.WebManager
{
    internal sealed class UserUISettingsMap : ClassMap<UserUISettingsPoco>
    {
        internal const string suffixe = "user_ui_settings";

        public UserUISettingsMap()
        {
            Table("wp_user_ui_settings");

            Id(x => x.Id);

            // The defaults are SQL text for the generated schema: devices get 20, task history 10
            // and the rest 25. They apply only to rows inserted without the column, because
            // NHibernate writes the entity's own values.
            Map(x => x.DevicesListPaging).Default("20");
            Map(x => x.IncidentPaging).Default("25");
            Map(x => x.UploadPaging).Default("25");
            Map(x => x.CommandPaging).Default("25");
            Map(x => x.AgentCustomFieldPaging).Default("25");
            Map(x => x.DownloadPaging).Default("25");
            Map(x => x.TaskHistoryPaging).Default("10");
            Map(x => x.TaskPaging).Default("25");
        }
    }
}
