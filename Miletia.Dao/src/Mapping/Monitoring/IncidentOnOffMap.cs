/*
 * Maps on/off incidents to wp_Incident_OnOff: status, opening and closing reasons, and start and
 * end times, each paired with a device-side start or end time.
 */
using FluentNHibernate.Mapping;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Monitoring;

namespace Miletia.Dao.Mapping.Monitoring
{
  #region IncidentOnOffMap

  public class IncidentOnOffMap : ClassMap<IncidentOnOffPoco>
  {
    internal const string suffixe = "Incident_OnOff";
    
    public IncidentOnOffMap()
    {
      Table("wp_Incident_OnOff");

      Id(x => x.Id);

      Map(x => x.EndDate).CustomDateTime();
      Map(x => x.StartDate).CustomDateTime();
      Map(x => x.EndDateOnDevice).CustomDateTime();
      Map(x => x.StartDateOnDevice).CustomDateTime();
      Map(x => x.Status);
      Map(x => x.OpeningReason);
      Map(x => x.ClosingReason);
    
      // The rule and agent load lazily and never cascade, so saving an incident writes only the
      // OnOffRule_Id and Agent_Id keys.
      References(x => x.OnOffRule, "OnOffRule_Id").Cascade.None().LazyLoad();

      References(x => x.Agent, "Agent_Id").Cascade.None().LazyLoad();

    }
  }

  #endregion
}
