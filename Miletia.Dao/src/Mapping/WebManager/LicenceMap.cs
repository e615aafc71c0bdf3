/*
 * Maps a license to wp_license with an id and a creation date. Its Key and Name properties are
 * stored under the columns LicenseKey and LicenseName, so raw SQL must use those column names.
 */
using FluentNHibernate.Mapping;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Dao.Mapping.WebManager
{
    internal sealed class LicenceMap : ClassMap<LicensePoco>
    {
        private const string suffixe = "license";

        public LicenceMap()
        {
            Table("wp_license");

            Id(x => x.Id);

            Map(x => x.Key).Column("LicenseKey");
            Map(x => x.Name).Column("LicenseName");
            SchemaUtils.CustomDateTime(Map(x => x.CreateDate));
        }
    }
}
