/*
 * Maps a trigger or action setting to wp_policies_trigactsettings: an id, the Settings value
 * stored through SchemaUtils.CustomSerializable, and type, removal flag, setting kind and template
 * id columns.
 */
using FluentNHibernate.Mapping;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Dao.Mapping.Common
{
    internal sealed class TrigActSettingsMap : ClassMap<TrigActSettingsPoco>
    {
        private const string suffixe = "policies_trigactsettings";

        public TrigActSettingsMap()
        {
            Table("wp_policies_trigactsettings");

            Id(x => x.Id);

            SchemaUtils.CustomSerializable(Map(x => x.Settings));
            Map(p => p.Type);
            Map(p => p.Remove);
            Map(p => p.TypeTrigActSetting);
            Map(p => p.TemplateId);
        }
    }
}
