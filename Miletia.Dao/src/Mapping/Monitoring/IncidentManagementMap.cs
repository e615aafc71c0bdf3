using FluentNHibernate.Mapping;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Monitoring;

namespace Miletia.Dao.Mapping.Monitoring
{
  #region IncidentManagementMap

  /// <summary>
  ///   Table qui contient les incidences qui sont gérés
  /// </summary>
  public class IncidentManagementMap : ClassMap<IncidentManagementPoco>
  {
    /// <summary>
    /// le suffixe de la table
    /// </summary>
    public const string suffixe = "incident_management";
    public IncidentManagementMap()
    {
      Table("wp_incident_management"); 

      Id(x => x.Id);

      //Lors de la création d'une incidence on initialise à false
      Map(x => x.Ack).AsBoolean(false);
      Map(x => x.EndDate).AsUtcDateTime();
      Map(x => x.StartDate).AsUtcDateTime();
      Map(x => x.Status).AsEnum<IncidentManagementStatus>();
      Map(x => x.GlpiTicketId);
      Map(x => x.ClosedBy);
      Map(x => x.AlertSummary).AsText();
      Map(x => x.Comment);

      // Duration is computed by the database in seconds, never written. Example: start 10:00:00,
      // end 10:05:00 gives 300; while EndDate is not after StartDate it counts up to the current
      // UTC time.
      // MySQL has no SQL Server datediff/SYSUTCDATETIME: there TIMESTAMPDIFF counts the seconds.
      Map(x => x.Duration).AsTimeSpan().Formula(DaoHelper.NhibernateDialect == "NHibernate.Dialect.MySQL5Dialect"
          ? "(CASE WHEN EndDate > StartDate THEN TIMESTAMPDIFF(SECOND, StartDate, EndDate) ELSE TIMESTAMPDIFF(SECOND, StartDate, UTC_TIMESTAMP()) END)"
          : @"(CASE WHEN EndDate > StartDate THEN datediff(""SECOND"", StartDate, EndDate) ELSE datediff(""SECOND"", StartDate, SYSUTCDATETIME()) END)");

      // Saving an incident cascades every operation, including delete, to its monitoring rule.
      References(x => x.MonitoringRule)
          .Column("MonitoringRule_Id")
          .Cascade.All();

      // Cascade.All also reaches the agent, so deleting an incident deletes its agent too.
      References(x => x.Agent)
          .Column("Agent_Id")
          .Cascade.All();


    }
  }

  #endregion
}
