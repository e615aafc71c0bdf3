using FluentNHibernate.Mapping;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Monitoring;


namespace Miletia.Dao.Mapping.Monitoring
{
  #region OnlineOfflinePeriodMap

  internal sealed class OnlineOfflinePeriodMap : ClassMap<OnlineOfflinePeriodPoco>
  {
    private const string suffixe = "OnOffPeriod";

    public OnlineOfflinePeriodMap()
    {

      Table("wp_OnOffPeriod");
      Id(x => x.Id);

      Map(x => x.StartTime).CustomDateTime();
      Map(x => x.EndTime).CustomDateTime();
      Map(x => x.StartDay);
      Map(x => x.EndDay);

      // Link to the owning rule through the OnOffRule_Id key that the rule's Periods write, loaded
      // lazily; saving a period never cascades to the rule.
      References(x => x.Rule).Column("OnOffRule_Id").Not.Insert().Not.Update().Cascade.None().LazyLoad();

    }

  }

  #endregion


}
