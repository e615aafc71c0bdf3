using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Dao.Mapping.WebManager
{
    /// <summary>
    /// Localized strings, one row per culture and key.
    /// </summary>
    internal sealed class LocalizationMap : ClassMap<LocalizationPoco>
    {
        public LocalizationMap()
        {
            Table("wp_localization");
            Id(x => x.Id);
            Map(x => x.Culture).Length(16).Index("localization_culture_index");
            Map(x => x.ItemKey).Length(255).Index("localization_key_index");
            Map(x => x.ItemValue);
        }
    }
}
