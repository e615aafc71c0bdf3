/*
 * Maps on/off rules to wp_OnOffRule: a group id, an enabled flag, an alert delay, mail settings,
 * and two child collections, periods and incidents, both keyed by OnOffRule_Id.
 */
using FluentNHibernate.Mapping;
using NHibernate.Type;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Monitoring;


namespace Miletia.Dao.Mapping.Monitoring
{
    #region OnlineOfflineRuleMap

    internal sealed class OnlineOfflineRuleMap : ClassMap<OnlineOfflineRulePoco>
    {
        internal const string suffixe = "OnOffRule";

        public OnlineOfflineRuleMap()
        {
            Table("wp_OnOffRule");
            Id(x => x.Id);

            Map(x => x.GroupId);
            Map(x => x.Enabled);
            Map(x => x.AlertDelay);
            Map(x => x.MailOnOpening);
            Map(x => x.MailOnClosing);
            Map(x => x.OpenMailGroupsId);
            Map(x => x.CloseMailGroupsId);

            // This collection is not Inverse, so the rule writes OnOffRule_Id for each period.
            // Not.KeyNullable lets that key go into the insert itself. A period removed from the
            // list is deleted.
            HasMany(x => x.Periods)
                .KeyColumn("OnOffRule_Id")
                .Not.KeyNullable()
                .Cascade.AllDeleteOrphan()
                .LazyLoad();
            // This collection is Inverse, so each incident's own OnOffRule reference sets the key.
            // Saves and deletes still cascade from the rule.
            HasMany(x => x.Incidents)
                .KeyColumn("OnOffRule_Id")
                .Inverse()
                .Not.KeyNullable()
                .Cascade.AllDeleteOrphan()
                .LazyLoad();
        }
    }

    #endregion

}
