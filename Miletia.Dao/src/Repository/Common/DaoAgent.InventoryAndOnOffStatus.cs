/*
 * Two agent queries on the class's NHibernate session: one picks agents whose inventory is oldest
 * and past due among those online over MQTT, and one reads an agent's on/off status from its
 * dashboard record.
 */
using System;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;
using Miletia.Common.Logging;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Config.ReadOnly;


namespace Miletia.Dao.Repository.Common
{
    public partial class DaoAgent : DaoBase<AgentPoco, int>
    {
        /// <summary>
        /// Returns at most top agent Ids, oldest LastInventory first, among agents not removed,
        /// accepted for enrollment, fully licensed, and last inventoried before now minus
        /// inventoryFrequencyDiff; with a one-day difference at noon UTC, only agents inventoried
        /// before noon the previous day qualify.
        /// </summary>
        public IList<int> GetDevicesNeedingInventory(int top, TimeSpan inventoryFrequencyDiff)
        {
            // Only agents whose last pulse shows them both MQTT connected and online pass the In
            // filter below.
            var mqttSubQuery = QueryOver.Of<LastPulseConnectivityPoco>()
                               .Where(c => c.MqttConnected && c.IsOnline)
                               .Select(c => c.agent_Id);

            var outdatedInventoryDate = DateTime.UtcNow - inventoryFrequencyDiff;
            return session.QueryOver<AgentPoco>()
                          .Where(x => !x.Removed && x.EnrollementState == EnrollementState.Accepted && x.Licence == LicenseType.Full)
                          .And(x => x.LastInventory < outdatedInventoryDate)
                          .OrderBy(x => x.LastInventory)
                          .Asc
                          .Select(x => x.Id)
                          .WithSubquery
                          .WhereProperty(x => x.Id)
                          .In(mqttSubQuery)
                          .Take(top)
                          .List<int>();
        }

        /// <summary>
        /// Looks up the dashboard row whose Id equals the agent's Id. A missing row yields Offline,
        /// and so does any exception, such as several matching rows or a null agent; the exception
        /// is logged first.
        /// </summary>
        public OnOffStatus GetOnOffStatus(AgentPoco agent)
        {
            OnOffDashboardPoco dashboardPoco = null;

            try
            {
                return QueryUtils.CreateCriteria(session, () => dashboardPoco)
                          .Add(Restrictions.Eq(Projections.Property(() => dashboardPoco.Id), agent.Id))
                          .UniqueResult<OnOffDashboardPoco>()?.Status ?? OnOffStatus.Offline;
            }
            catch (Exception e)
            {
                Logger.GetLogger(this).Error(e);
                return OnOffStatus.Offline;
            }
        }
    }
}
