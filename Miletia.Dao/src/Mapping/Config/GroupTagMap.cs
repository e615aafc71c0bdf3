/*
 * Maps GroupTagPoco to the wp_grouptag table with FluentNHibernate, using Id as identifier and the
 * five tag properties as same-named columns.
 */
namespace Miletia.Dao.Mapping.Config
{
    using FluentNHibernate.Mapping;
    using Miletia.Manager.Common.Domain.Config;

    internal sealed class GroupTagMap : ClassMap<GroupTagPoco>
    {
        const string suffixe = "grouptag";

        public GroupTagMap()
        {
            Table("wp_grouptag");
            Id(x => x.Id);
            Map(x => x.Tag1);
            Map(x => x.Tag2);
            Map(x => x.Tag3);
            Map(x => x.Tag4);
            Map(x => x.Tag5);
        }
    }
}
