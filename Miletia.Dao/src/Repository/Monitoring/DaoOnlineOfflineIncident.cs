/*
 * Reads online/offline incident records through the inherited NHibernate session, filtering by
 * status, agent, rule id or end date. Every method returns a full entity list except
 * CountDevicesWithIncidentOpen, which counts distinct agents. Two small data classes hold an alert
 * level with a status and start date, and an alert level with a count.
 */
using System;
using System.Collections.Generic;
using NHibernate.Criterion;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Monitoring;

namespace Miletia.Dao.Repository.Monitoring
{
  public class DaoOnlineOfflineIncident : DaoBase<IncidentOnOffPoco, int>
  {
    public DaoOnlineOfflineIncident(DaoTransaction transaction): base(transaction) { }

    public virtual IList<IncidentOnOffPoco> GetAllOpen()
    {
      return session.QueryOver<IncidentOnOffPoco>()
        .Where(i=>i.Status == IncidentOnOffStatus.Open)
        .List();
    }

    public virtual int CountDevicesWithIncidentOpen()
    {
      // Stays null; JoinAlias uses only the expression to name the joined agent in later clauses.
      AgentPoco agent = null;

      // Several open incidents on one agent count once, since the projection counts distinct
      // AgentIdentifier values of agents that pass AddAgentEnrolledRestriction.
      return
        session.QueryOver<IncidentOnOffPoco>()
          .Where(i => i.Status == IncidentOnOffStatus.Open)
          .JoinAlias(i => i.Agent, () => agent)
          .AddAgentEnrolledRestriction(agent)
          .Select(Projections.CountDistinct(() => agent.AgentIdentifier))
          .SingleOrDefault<int>();
    }

    public virtual IList<IncidentOnOffPoco> GetAllByAgent(AgentPoco agent)
    {
      return session.QueryOver<IncidentOnOffPoco>()
        .Where(i => i.Agent == agent)
        .List();
    }

    public virtual IList<IncidentOnOffPoco> GetAllOpenByAgent(AgentPoco agent)
    {
      return session.QueryOver<IncidentOnOffPoco>()
        .Where(i => i.Agent == agent && i.Status == IncidentOnOffStatus.Open)
        .List();
    }

    public virtual IList<IncidentOnOffPoco> GetAllOpenByRule(int ruleId)
    {
      return session.QueryOver<IncidentOnOffPoco>()
        .Where(i => i.OnOffRule.Id == ruleId && i.Status == IncidentOnOffStatus.Open)
        .List();
    }

    public virtual IList<IncidentOnOffPoco> GetAllOpenByAgentAndRule(int ruleId, AgentPoco agent)
    {
      return session.QueryOver<IncidentOnOffPoco>()
        .Where(i => i.Agent == agent && i.OnOffRule.Id == ruleId && i.Status == IncidentOnOffStatus.Open)
        .List();
    }

    public virtual IList<IncidentOnOffPoco> GetAllOldClosed()
    {
      // Closed incidents ending over 30 days before now in UTC: run on day 40, one ended on day 5
      // is returned, one ended on day 15 is not.
      return session.QueryOver<IncidentOnOffPoco>()
        .Where(i => i.Status == IncidentOnOffStatus.Closed && i.EndDate < DateTime.UtcNow.AddDays(-30))
        .List();
    }

    public virtual IList<IncidentOnOffPoco> GetAllByRule(int ruleId)
    {
      return session.QueryOver<IncidentOnOffPoco>()
        .Where(i => i.OnOffRule.Id == ruleId)
        .List();
    }
  }

  public class IncidentDetails
  {
    public MonitorRuleAlertLevel AlertLevel { get; set; }
    public IncidentManagementStatus Status { get; set; }
    public DateTime StartDate { get; set; }
  }

  public class AlertLevelCounter
  {
    public MonitorRuleAlertLevel AlertLevel { get; set; }
    public int Count { get; set; }
  }
}
