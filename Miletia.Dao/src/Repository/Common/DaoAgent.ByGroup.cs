/*
 * Queries agents through the NHibernate session and filters them by group, hostname, network
 * address, certificate serial and enrollment state. It also returns distinct inventory values such
 * as OS names, manufacturers and processor models. Most queries start from InitQuery, which drops
 * removed agents and keeps only those whose Licence is LicenseUndefined. Group queries then match
 * either the direct Group, or Group together with GroupLevel1 to GroupLevel7, so that agents
 * sitting in child groups are counted too. A group id of -1, or a group named ROOT_GROUP, widens
 * the search beyond one group. Each lookup logs its criterion at debug level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Miletia.Common.Logging;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Manager.Common.Domain.WebManager;
using NHibernate.Criterion;
using NHibernate.Transform;

namespace Miletia.Dao.Repository.Common
{
    public partial class DaoAgent : DaoBase<AgentPoco, int>
    {
        /// <summary>
        /// Returns the group id of each enrolled, non-removed, LicenseUndefined agent that has a
        /// group. The agent criteria pass through QueryUtils.ApplyAndroidRestrictions with the
        /// flag, are joined to GroupManual through agentAlias.Group, and are projected onto the
        /// group Id.
        /// </summary>
        public IList<int> GetAllGroups(bool excludeAndroidAgents)
        {
            // These aliases stay null; they appear only inside lambda expressions so NHibernate
            // can read property paths from them, and they are never dereferenced.
            AgentPoco agentAlias = null;
            GroupManual groupAlias = null;

            return QueryUtils.CreateCriteria<GroupManual>
                (QueryUtils.ApplyAndroidRestrictions
                    (QueryUtils.CreateCriteria<AgentPoco>(session, () => agentAlias)
                        .Add(Restrictions.Eq(Projections.Property(() => agentAlias.Removed), false))
                        .Add(Restrictions.Eq(Projections.Property(() => agentAlias.Licence), LicenseType.LicenseUndefined))
                        .Add(Restrictions.Eq(Projections.Property(() => agentAlias.EnrollementState), EnrollementState.Enrolled))
                        .Add(Restrictions.IsNotNull(Projections.Property(() => agentAlias.Group))),
                     excludeAndroidAgents),
                 () => agentAlias.Group,
                 () => groupAlias)
                 .SetProjection(Projections.Property(() => groupAlias.Id))
                 .List<int>();
        }

        /// <summary>
        /// Base query for this DAO: every method built on it inherits the "not removed" and
        /// "LicenseUndefined" restrictions.
        /// </summary>
        protected override NHibernate.IQueryOver<AgentPoco, AgentPoco> InitQuery()
        {
            AgentPoco Agent = null;
            return session.QueryOver<AgentPoco>(() => Agent)
                .WhereNot(a => a.Removed)
                .Where(a => a.Licence == LicenseType.LicenseUndefined);
        }

        /// <summary>
        /// Builds the same two restrictions as InitQuery on a fresh QueryOver rooted at AgentPoco.
        /// </summary>
        protected NHibernate.IQueryOver<AgentPoco, AgentPoco> InitGroupCounterQuery()
        {
            AgentPoco Agent = null;
            return session.QueryOver<AgentPoco>(() => Agent)
                .WhereNot(a => a.Removed)
                .Where(a => a.Licence == LicenseType.LicenseUndefined);
        }

        #region Get by name (HQL)
        /// <summary>
        /// Counts enrolled, non-removed, LicenseUndefined agents per requested group. An agent
        /// counts for a group when that group is its direct Group or any of its seven GroupLevel
        /// ancestors. For example, ids [5,5,9] become [5,9]; an agent with Group 9 and GroupLevel1
        /// 5 adds one to both counts. Groups with no matching agent produce no row, so they are
        /// absent from the dictionary rather than mapped to zero.
        /// </summary>
        public virtual IDictionary<int, int> GetPublicGroupAgentCounts(int[] groupIds)
        {
            // Null or empty input returns an empty dictionary without running a query, so an empty
            // IN list never reaches HQL.
            if (groupIds == null || groupIds.Length == 0)
            {
                return new Dictionary<int, int>();
            }

            var hql = "select g.Id, count(a.Id) " +
                  "from GroupManual g, AgentPoco a " +
                  "where g.Id in (:groups) " +
                  "and a.EnrollementState = :enrolled " +
                  "and a.Removed = false " +
                  "and a.Licence = :licence " +
                  "and (a.Group.Id = g.Id or a.GroupLevel1.Id = g.Id or a.GroupLevel2.Id = g.Id or a.GroupLevel3.Id = g.Id or a.GroupLevel4.Id = g.Id or a.GroupLevel5.Id = g.Id or a.GroupLevel6.Id = g.Id or a.GroupLevel7.Id = g.Id) " +
                  "group by g.Id";

            // Duplicate ids are removed before binding the IN list. Convert.ToInt32 is used
            // because the count column comes back as a boxed numeric value that need not be an
            // int.
            return session.CreateQuery(hql)
                .SetParameterList("groups", groupIds.Distinct().ToArray())
                .SetParameter("enrolled", EnrollementState.Enrolled)
                .SetParameter("licence", LicenseType.LicenseUndefined)
                .List<object[]>()
                .ToDictionary(
                    row => (int)row[0],
                    row => Convert.ToInt32(row[1]));
        }
        #endregion

        /// <summary>
        /// Matches direct Group membership only and adds no enrollment filter, so agents waiting
        /// for enrollment are included. The null check guards only the log message.
        /// </summary>
        public List<AgentPoco> GetWithUnenrolledByGroup(GroupManual group)
        {
            IList<AgentPoco> pocos = InitQuery().Where(a => a.Group == group)
                .List<AgentPoco>();

            if (group != null)
            {
                Logger.GetLogger(this).Debug("Gets agents from group (" + group.Name + ")");
            }

            return pocos.ToList();
        }

        /// <summary>
        /// The group's Name is read immediately, so group must not be null. The root group returns
        /// every enrolled agent that has any group; any other group returns only its direct
        /// members.
        /// </summary>
        public List<AgentPoco> GetByGroup(GroupManual group)
        { 
            var query = InitQuery();

            if ( group.Name == GroupManual.ROOT_GROUP )
            {
                // QueryOver builders are modified in place, so the return values of these Where
                // and And calls need not be reassigned.
                query.Where(a => a.Group != null);
            }
            else
            {
                query.Where(a => a.Group == group);
            }

            query.And(a => a.EnrollementState == EnrollementState.Enrolled);

            IList<AgentPoco> pocos = query.List<AgentPoco>();

            if (group != null)
            {
                Logger.GetLogger(this).Debug("Gets agents from group (" + group.Name + ")");
            }

            return pocos.ToList();
        }


        /// <summary>
        /// Starts from a plain QueryOver rather than InitQuery, so removed and licensed agents are
        /// not filtered out here; only the enrollment restriction from QueryUtils applies. Non-root
        /// groups match the direct Group or any of the seven ancestor levels.
        /// </summary>
        public List<AgentPoco> GetEnrolledByGroupEvenIfAgentsAreInChildGroup(GroupManual group)
        {
            var query = session.QueryOver<AgentPoco>();
            QueryUtils.AddAgentEnrolledRestriction(query);

            if ( group.Name == GroupManual.ROOT_GROUP )
            {
                query.Where(a => a.Group != null);
            }
            else
            {
                query.Where(a => a.Group == group ||
                                 a.GroupLevel1 == group ||
                                 a.GroupLevel2 == group ||
                                 a.GroupLevel3 == group ||
                                 a.GroupLevel4 == group ||
                                 a.GroupLevel5 == group ||
                                 a.GroupLevel6 == group ||
                                 a.GroupLevel7 == group);
            }

            IList<AgentPoco> pocos = query.List<AgentPoco>();

            Logger.GetLogger(this).Debug("Gets agents from group (" + group.Name + ")");

            return pocos.ToList();
        }

        /// <summary>
        /// Pages enrolled agents of a group and of all its descendants. A groupId of -1 applies no
        /// group restriction at all. A pageSize of zero or less returns every row, and a page of
        /// zero or less is treated as page 1.
        /// </summary>
        public List<AgentPoco> GetByGroupIncludingChildGroup(int groupId, int page, int pageSize, out int totalCount)
        {
            NHibernate.IQueryOver<AgentPoco> query;

            if (groupId == -1)
                query = InitQuery()
                            .And(a => a.EnrollementState == EnrollementState.Enrolled);
            else
            {
                query =
                    InitQuery()
                        .Where(
                            a =>
                                a.Group.Id == groupId || a.GroupLevel1.Id == groupId || a.GroupLevel2.Id == groupId ||
                                a.GroupLevel3.Id == groupId || a.GroupLevel4.Id == groupId ||
                                a.GroupLevel5.Id == groupId || a.GroupLevel6.Id == groupId ||
                                a.GroupLevel7.Id == groupId)
                        .And(a => a.EnrollementState == EnrollementState.Enrolled);
            }
            // Counted before Skip and Take are applied, so totalCount covers all matches and not
            // just the page.
            totalCount = query.RowCount();
            if (pageSize > 0)
            {
                if (page <= 0)
                    page = 1;

                // Example: page 3 with pageSize 20 skips 40 rows and takes the next 20.
                query = query.Skip((page - 1) * pageSize)
                    .Take(pageSize);
            }
            IList<AgentPoco> pocos = query
                .List<AgentPoco>();

            Logger.GetLogger(this).Debug("Gets agents from group (" + groupId + ") including agents in sub-group");

            return pocos.ToList();
        }

        /// <summary>
        /// Uses the same filter as GetByGroupIncludingChildGroup without paging, so the two results
        /// stay consistent for a given groupId.
        /// </summary>
        public int GetAgentCountByGroupIncludingChildGroup(int groupId)
        {
            NHibernate.IQueryOver<AgentPoco> query;

            if (groupId == -1)
                query = InitQuery()
                            .And(a => a.EnrollementState == EnrollementState.Enrolled);
            else
            {
                query =
                    InitQuery()
                        .Where(
                            a =>
                                a.Group.Id == groupId || a.GroupLevel1.Id == groupId || a.GroupLevel2.Id == groupId ||
                                a.GroupLevel3.Id == groupId || a.GroupLevel4.Id == groupId ||
                                a.GroupLevel5.Id == groupId || a.GroupLevel6.Id == groupId ||
                                a.GroupLevel7.Id == groupId)
                        .And(a => a.EnrollementState == EnrollementState.Enrolled);
            }

            return query.RowCount();
        }

        /// <summary>
        /// Unlike the GroupManual overload, -1 applies no group restriction, so enrolled agents
        /// without any group are included. Other ids match direct membership only.
        /// </summary>
        public List<AgentPoco> GetByGroup(int groupId)
        {
            NHibernate.IQueryOver<AgentPoco> query;

            if (groupId == -1)
                query = InitQuery()
                            .And(a => a.EnrollementState == EnrollementState.Enrolled);
            else
            {
                query =
                    InitQuery()
                        .Where(
                            a => (a.Group.Id == groupId))
                        .And(a => a.EnrollementState == EnrollementState.Enrolled);
            }
            IList<AgentPoco> pocos = query
                .List<AgentPoco>();

            Logger.GetLogger(this).Debug("Gets agents from group (" + groupId + ")");

            return pocos.ToList();
        }


        /// <summary>
        /// Exact hostname match across any enrollment state.
        /// </summary>
        public IList<AgentPoco> GetByHostname(string hostname)
        {
            IList<AgentPoco> pocos = InitQuery().And(a => a.MachineName == hostname).List<AgentPoco>();

            Logger.GetLogger(this).Debug("Gets agents from hostname (" + hostname + ")");

            return pocos;
        }

        /// <summary>
        /// Counts enrolled agents whose second certificate serial number equals the given value.
        /// </summary>
        public int CountCertificate(string serialNumber)
        {
            return InitQuery()
                    .And(a => a.EnrollementState == EnrollementState.Enrolled && a.CertificateSecondSerialNumber == serialNumber)
                    .RowCount();
        }

        /// <summary>
        /// Counts agents in the WaitingEnrollement state that are not removed and have
        /// LicenseUndefined.
        /// </summary>
        public int CountAllWaitingEnrollment()
        {
            int count = InitQuery()
                    .And(a => a.EnrollementState == EnrollementState.WaitingEnrollement && a.Licence == LicenseType.LicenseUndefined)
                    .RowCount();
            return count;
        }

        /// <summary>
        /// Works in two steps. First it projects the ids of the applications installed in the
        /// agent's inventory; agent.Inventory must therefore be set. Then it loads those
        /// applications through QueryUtils.FinalizeQuery, which applies the sorting, filtering and
        /// limit. The total row count it reports is written back into limit.CountRows.
        /// </summary>
        public virtual IList<ApplicationInstalledPoco> GetInstalledApplications(AgentPoco agent, RequestLimit limit, string sidx = null, string sord = null, JsonFilter filter = null)
        {
            int rowCount;

            var ids = QueryUtils.JoinAlias(session.QueryOver<InventoryPoco>().Select(x => x.ApplicationsInstalled[0].Id),
                "ApplicationsInstalled.Id").Where(x => x.Id == agent.Inventory.Id).List<int>();

            IList<ApplicationInstalledPoco> apps = QueryUtils.FinalizeQuery(QueryUtils.WhereIn(session.QueryOver<ApplicationInstalledPoco>(), x => x.Id, ids), limit, out rowCount, sidx, sord, filter).List<ApplicationInstalledPoco>();

            limit.CountRows = rowCount;

            return apps;
        }

        /// <summary>
        /// Like the other GetAllDistinct methods, this returns distinct column values and drops
        /// rows whose value is the literal text "null".
        /// </summary>
        public virtual IList<string> GetAllDistinctBuildNumber()
        {
            return session.QueryOver<OperatingSystemPoco>()
                 .Select(Projections.Distinct(Projections.Property<OperatingSystemPoco>(o => o.BuildNumber)))
                 .Where(x => x.BuildNumber != "null")
                 .List<string>();
        }

        public virtual IList<string> GetAllDistinctManufacturer()
        {
            return session.QueryOver<ComputerPoco>()
                .Select(Projections.Distinct(Projections.Property<ComputerPoco>(x => x.Manufacturer)))
                .Where(x => x.Manufacturer != "null")
                .List<string>();
        }

        public virtual IList<string> GetAllDistinctComputerModel()
        {
            return session.QueryOver<ComputerPoco>()
                .Select(Projections.Distinct(Projections.Property<ComputerPoco>(x => x.Model)))
                .Where(x => x.Model != "null")
                .List<string>();
        }

        public virtual IList<string> GetAllDistinctOsName()
        {
            return session.QueryOver<OperatingSystemPoco>()
                .Select(Projections.Distinct(Projections.Property<OperatingSystemPoco>(x => x.OsName)))
                .Where(x => x.OsName != "null")
                .List<string>();
        }

        public virtual IList<string> GetAllDistinctFeatureUpdateVersion()
        {
            return session.QueryOver<OperatingSystemPoco>()
                .Select(Projections.Distinct(Projections.Property<OperatingSystemPoco>(x => x.FeatureUpdateVersion)))
                .Where(x => x.FeatureUpdateVersion != "null")
                .List<string>();
        }

        /// <summary>
        /// The exclusion tests OsName, not OsAndSp, so the filter depends on the OS name column.
        /// </summary>
        public virtual IList<string> GetAllDistinctOsAndSp()
        {
            return session.QueryOver<OperatingSystemPoco>()
                 .Select(Projections.Distinct(Projections.Property<OperatingSystemPoco>(x => x.OsAndSp)))
                 .Where(x => x.OsName != "null")
                 .List<string>();
        }


        public virtual IList<string> GetAllDistinctArchitecture()
        {
            return session.QueryOver<ProcessorPoco>()
                 .Select(Projections.Distinct(Projections.Property<ProcessorPoco>(x => x.Architecture)))
                 .Where(x => x.Architecture != "null")
                 .List<string>();
        }

        /// <summary>
        /// Raw SQL: it sums the Cores of each inventory's processors, keeps the distinct totals,
        /// and returns them as strings. For example, an inventory with two 4-core processors
        /// contributes "8".
        /// </summary>
        public virtual IList<string> GetAllDistinctTotalCores()
        {
            return session.CreateSQLQuery("select distinct sum(Cores) from wp_processor group by inventory_Id")
                .List<object>().Select(x => x.ToString()).ToList();
        }

        public virtual IList<string> GetAllDistinctProcessorModel()
        {
            return session.QueryOver<ProcessorPoco>()
                .Select(Projections.Distinct(Projections.Property<ProcessorPoco>(x => x.Model)))
                .Where(x => x.Model != "null")
                .List<string>();
        }

        /// <summary>
        /// True only when exactly one non-removed, LicenseUndefined, enrolled agent has this
        /// identifier. Zero or duplicate rows give false.
        /// </summary>
        public virtual bool IsEnrolled(Guid agentId)
        {
            var query = InitQuery();
            QueryUtils.AddAgentEnrolledRestriction(query);

            return (query.Where(a => a.AgentIdentifier == agentId).RowCount() == 1);
        }

        /// <summary>
        /// Applies the same exactly-one rule as IsEnrolled, but for the WaitingEnrollement state.
        /// </summary>
        public virtual bool IsWaitingEnrollment(Guid agentId)
        {
            return (InitQuery()
                .And(a => a.EnrollementState == EnrollementState.WaitingEnrollement)
                .Where(a => a.AgentIdentifier == agentId)
                .RowCount() == 1);
        }

        /// <summary>
        /// Retrieve agents by IP
        /// </summary>
        /// <param name="ipAddress">IP to find</param>
        /// <returns></returns>
        public virtual IList<AgentPoco> GetByIpAddress(string ipAddress)
        {
            // The join to Networks is not made distinct, so an agent can appear once for each of
            // its network entries that carries the address.
            NetworkPoco networkAlias = null;

            IList<AgentPoco> pocos =
                InitQuery().JoinAlias(a => a.Networks, () => networkAlias)
                    .And(() => networkAlias.IpAddress == ipAddress)
                    .List<AgentPoco>();

            Logger.GetLogger(this).Debug("Gets agents from ipaddress (" + ipAddress + ")");

            return pocos;
        }

        /// <summary>
        /// Retrieve agents by Mac
        /// </summary>
        /// <param name="mac">MAC address to find</param>
        /// <returns></returns>
        public virtual IList<AgentPoco> GetByMac(string mac)
        {
            // Uses the same join as GetByIpAddress but matches on MacAddress, so duplicates can
            // arise the same way.
            NetworkPoco networkAlias = null;

            IList<AgentPoco> pocos =
                InitQuery().JoinAlias(a => a.Networks, () => networkAlias)
                    .And(() => networkAlias.MacAddress == mac)
                    .List<AgentPoco>();

            Logger.GetLogger(this).Debug("Gets agents from mac (" + mac + ")");

            return pocos;
        }
    }
}
