/*
 * Runs NHibernate queries on the class's shared session for agents and inventory data. Several
 * methods list distinct serial numbers, group names, monitoring rule names or tag commands for
 * pick lists. SetAsNewDevice re-points duplicate agents and resets enrollment. Other methods count
 * devices by SMART status, look up agent identifiers by security identifier or MAC address, and
 * rebuild an agent's group path. GetEnrollmentView builds a paged, filtered and sorted view of
 * legacy agents, and every projection, filter and sort step shares one join list through the ref
 * argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Criterion.Lambda;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Config;
using InventoriesDeviceHealth = Miletia.Manager.Common.Domain.Inventory.System.DeviceHealthPoco;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Dao.Utils;
using Miletia.Dao.Models;
using System.Reflection;
using NHibernate.Transform;
using Miletia.Manager.Common.Utils;
using InventoriesComputer = Miletia.Manager.Common.Domain.Inventory.ComputerPoco;
using DeviceKeyboard = Miletia.Manager.Common.Domain.Inventory.Device.DeviceKeyboardPoco;
using Group = Miletia.Manager.Common.Domain.Groups.GroupManual;
using DevicePrinter = Miletia.Manager.Common.Domain.Inventory.Device.DevicePrinterPoco;
using CardVideo = Miletia.Manager.Common.Domain.Inventory.Card.CardVideoPoco;
using MonitoringRule = Miletia.Manager.Common.Domain.Monitoring.MonitoringRulePoco;

namespace Miletia.Dao.Repository.Common
{

    public partial class DaoAgent : DaoBase<AgentPoco, int>
    {

        public IList<string> GetAllDistinctComputerSerialNumber()
        {
            // The literal string "null" is excluded. Rows whose Serial is SQL NULL also drop out,
            // because comparing NULL with a value is never true in SQL.
            return session.QueryOver<InventoriesComputer>().Select(Projections.Distinct(Projections.Property<InventoriesComputer>(x => x.Serial))).Where(x => x.Serial != "null").List<string>();
        }

        public IList<string> GetAllDistinctKeyboardSerialNumber()
        {
            return session.QueryOver<DeviceKeyboard>().Select(Projections.Distinct(Projections.Property<DeviceKeyboard>(x => x.Serial))).Where(x => x.Serial != "null").List<string>();
        }

        public IList<string> GetAllDistinctPrinterSerialNumber()
        {
            return session.QueryOver<DevicePrinter>().Select(Projections.Distinct(Projections.Property<DevicePrinter>(x => x.Serial))).Where(x => x.Serial != "null").List<string>();
        }

        public IList<string> GetAllDistinctVideoCardSerialNumber()
        {
            return session.QueryOver<CardVideo>().Select(Projections.Distinct(Projections.Property<CardVideo>(x => x.Serial))).Where(x => x.Serial != "null").List<string>();
        }

        public IList<string> GetAllDistinctManualGroups()
        {
            var result = session.QueryOver<Group>().Select(Projections.Distinct(Projections.Property<Group>(x => x.Name))).List<string>();

            // The names are already distinct, so Remove drops at most one entry, the root group's
            // name, and does nothing if it is absent.
            result.Remove(Group.ROOT_GROUP);
            return result;
        }

        public IList<string> GetAllDistinctRulesName()
        {
            // Only rules whose alert type is Monitoring and which are not flagged Removed are
            // listed.
            return session.QueryOver<MonitoringRule>().Select(Projections.Distinct(Projections.Property<MonitoringRule>(x => x.Name))).Where(x => x.TypeAlert == Miletia.Common.Monitoring.MonitorRuleTypeAlert.Monitoring && !x.Removed).List<string>();
        }

        public IList<string> GetAllDistinctTagCommand1()
        {
            // Both the literal "null" and the empty string are filtered out, so only real commands
            // remain; the four following methods apply the same rule to tags 2 to 5.
            return session.QueryOver<AgentPoco>().Select(Projections.Distinct(Projections.Property<AgentPoco>(x => x.TagAuto1Command))).Where(x => x.TagAuto1Command != "null").And(x => x.TagAuto1Command != "").List<string>();
        }

        public IList<string> GetAllDistinctTagCommand2()
        {
            return session.QueryOver<AgentPoco>().Select(Projections.Distinct(Projections.Property<AgentPoco>(x => x.TagAuto2Command))).Where(x => x.TagAuto2Command != "null").And(x => x.TagAuto2Command != "").List<string>();
        }

        public IList<string> GetAllDistinctTagCommand3()
        {
            return session.QueryOver<AgentPoco>().Select(Projections.Distinct(Projections.Property<AgentPoco>(x => x.TagAuto3Command))).Where(x => x.TagAuto3Command != "null").And(x => x.TagAuto3Command != "").List<string>();
        }

        public IList<string> GetAllDistinctTagCommand4()
        {
            return session.QueryOver<AgentPoco>().Select(Projections.Distinct(Projections.Property<AgentPoco>(x => x.TagAuto4Command))).Where(x => x.TagAuto4Command != "null").And(x => x.TagAuto4Command != "").List<string>();
        }

        public IList<string> GetAllDistinctTagCommand5()
        {
            return session.QueryOver<AgentPoco>().Select(Projections.Distinct(Projections.Property<AgentPoco>(x => x.TagAuto5Command))).Where(x => x.TagAuto5Command != "null").And(x => x.TagAuto5Command != "").List<string>();
        }

        /// <summary>
        /// Returns false only when agent is null; otherwise it always finishes with true.
        /// </summary>
        public bool SetAsNewDevice(AgentPoco agent)
        {
            bool ok = false;
            if (agent != null)
            {
                // Finds the agent that this agent's SavedHash points to, then every agent that
                // currently points at that agent's GeneratedHash.
                AgentPoco saved = FindByHash(agent.SavedHash);
                IList<AgentPoco> agents = FindBySavedHash(saved.GeneratedHash);
                foreach (AgentPoco discover in agents)
                {
                    DuplicationReason reason = Miletia.Manager.Common.Utils.ManagerCommon.GuessDuplicationReason(discover.GeneratedHash, agent.GeneratedHash, false);
                    // Agents whose hash is judged identical to the new device keep their current
                    // SavedHash. The others are re-pointed to the new device's hash and get the
                    // reason that was computed.
                    if (!reason.HasFlag(DuplicationReason.Identical))
                    {
                        discover.SavedHash = agent.GeneratedHash;
                        discover.DuplicationReason = reason;
                        Update(discover);
                    }
                }
                // The device itself is then marked not enrolled and no longer a duplicate, so it
                // shows up as new.
                agent.EnrollementState = EnrollementState.NotEnrolled;
                agent.DuplicationReason = DuplicationReason.None;
                Update(agent);
                ok = true;
            }
            return ok;
        }

        public IList<object> CountDeviceBySmartStatus(int[] scope, UserPoco user)
        {
            AgentPoco agent = null;
            InventoriesDeviceHealth deviceHealth = null;

            // Only enrolled agents inside the user's scope are counted. JoinAlias uses an inner
            // join by default, so agents without a DeviceHealth row are left out. Each result row
            // is an object array of [SmartStatus, count].
            return QueryUtils.AddScopeRestriction(QueryUtils.AddAgentEnrolledRestriction(session.QueryOver(() => agent)), () => agent, user, scope)
            .JoinAlias(() => agent.DeviceHealth, () => deviceHealth)
            .SelectList(list => list
            .SelectGroup(() => deviceHealth.SmartStatus)
            .SelectCount(() => agent.AgentIdentifier)).List<object>();
        }

        public virtual Guid[] FindAgentIdentifiersFromOldData(string securityIdentifier, string[] macAddresses = null)
        {
            AgentPoco agent = null;
            IProjection agentIdentifier = Projections.Property(() => agent.AgentIdentifier);
            IProjection generatedHash = Projections.Property(() => agent.GeneratedHash);
            // Matches hashes that start with the security identifier, case-insensitively.
            ICriterion likeHash = Restrictions.InsensitiveLike(generatedHash, securityIdentifier, MatchMode.Start);

            if (macAddresses != null)
            {
                foreach (string macAddress in macAddresses)
                {
                    // Each MAC widens the match with OR. For example, identifier "S" and MACs a
                    // and b give: hash LIKE 'S%' OR LIKE '%a%' OR LIKE '%b%'.
                    ICriterion likeMac = Restrictions.InsensitiveLike(generatedHash, macAddress, MatchMode.Anywhere);
                    likeHash = Restrictions.Or(likeHash, likeMac);
                }
            }

            return session.QueryOver<AgentPoco>(() => agent).Where(likeHash).Select(agentIdentifier).List<Guid>().ToArray();
        }

        public virtual string[] GetGroups(Guid agentIdentifier)
        {
            IList<string> output = new List<string>();
            // Loads only the agent's group. Walking Parent then collects names from that group up
            // to the top of its tree.
            Group parent = session.QueryOver<AgentPoco>().Where(x => x.AgentIdentifier == agentIdentifier).Select(x => x.Group).SingleOrDefault<Group>();

            while (parent != null)
            {
                output.Add(parent.Name);
                parent = parent.Parent;
            }
            // The reversal puts the top-level name first: a chain Child→Mid→Root becomes
            // ["Root","Mid","Child"]. Null, not an empty array, is returned when the agent or its
            // group is not found.
            return output.Count > 0 ? output.Reverse().ToArray() : null;
        }

        public virtual Guid[] FindAgentIdentifiersFromVeryOldData(string securityIdentifier, string[] macAddresses)
        {
            AgentPoco agent = null;
            IProjection agentIdentifier = Projections.Property(() => agent.AgentIdentifier);
            // LIKE without wildcards acts as a case-insensitive equality match on the identifier
            // text.
            ICriterion equalsSecurity = Restrictions.InsensitiveLike(agentIdentifier, securityIdentifier);

            if (macAddresses != null)
            {
                foreach (string macAddress in macAddresses)
                {
                    string[] m = macAddress.Split(':');
                    // For "aa:bb:cc:dd:ee:ff" the reversed pairs give "ffeeddccbbaa". Adding 16
                    // zeros in front and 4 after makes 32 hex digits, which prints as
                    // 00000000-0000-0000-ffee-ddccbbaa0000. A MAC that does not yield 12 hex
                    // digits makes the Guid constructor throw.
                    Guid inversedMac = new System.Guid(string.Concat("0000000000000000", string.Concat(Enumerable.Reverse(m)), "0000"));
                    ICriterion like = Restrictions.InsensitiveLike(agentIdentifier, inversedMac.ToString());
                    // Keeps the MAC digits in their normal order and pads them with 20 trailing
                    // zeros to 32 hex digits, e.g. aabbccddeeff-based 0000… identifiers.
                    var normalMac = new Guid(string.Concat(string.Concat(m), "00000000000000000000"));
                    ICriterion likeClassicMac = Restrictions.InsensitiveLike(agentIdentifier, normalMac.ToString());
                    ICriterion mac = Restrictions.Or(like, likeClassicMac);
                    // Each MAC adds both its reversed and its normal identifier as alternatives to
                    // the security-identifier match.
                    equalsSecurity = Restrictions.Or(equalsSecurity, mac);
                }
            }
            return session.QueryOver<AgentPoco>(() => agent).Where(equalsSecurity).Select(agentIdentifier).List<Guid>().ToArray();
        }

        public virtual IList<AgentPoco> FindAllByHash(string generatedHash)
        {
            // Matching is exact, and several agents can share one generated hash.
            return session.QueryOver<AgentPoco>().Where(x => x.GeneratedHash == generatedHash).List();
        }

        public IList<AgentEnrollInfo> GetEnrollmentView(out int records, int rows, int page, string sidx = null, string sord = null, JsonFilter filters = null)
        {
            AgentPoco agent = null;
            var query = session.QueryOver(() => agent);
            string[] joined = null;
            IList<IProjection> projections = new List<IProjection>();

            // One projection is built for each public instance property of AgentEnrollInfo.
            // Properties for which GetProjection returns null are skipped.
            foreach (var prop in typeof(AgentEnrollInfo).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                IProjection projection = GetProjection(query, prop.Name, ref joined);
                if (projection != null)
                {
                    projections.Add(projection);
                }
            }
            // Only legacy agents appear in this view.
            query = query.Select(projections.ToArray()).Where(x => x.IsLegacy);

            FilterQuery(query, filters, ref joined);

            IProjection projectionSort = GetProjection(query, sidx, ref joined);
            var orderBuilder = query.OrderBy(projectionSort);

            // Sorting is ascending when sord is null, empty or "asc", and descending for any other
            // value.
            query = string.IsNullOrEmpty(sord) || sord == "asc" ? orderBuilder.Asc : orderBuilder.Desc;
            // When sorting by enrollment state, rows with the same state are then ordered by the
            // Unenrolled and Failure projections, in the same direction.
            if (sidx == "EnrollmentState")
            {
                IProjection projectionSortUnenrollDate = GetProjection(query, "Unenrolled", ref joined);
                IQueryOverOrderBuilder<AgentPoco, AgentPoco> orderBuilderUnenrollDate = query.OrderBy(projectionSortUnenrollDate);
                query = string.IsNullOrEmpty(sord) || sord == "asc" ? orderBuilderUnenrollDate.Asc : orderBuilderUnenrollDate.Desc;
                
                IProjection projectionSortFailure = GetProjection(query, "Failure", ref joined);
                IQueryOverOrderBuilder<AgentPoco, AgentPoco> orderBuilderFailure = query.OrderBy(projectionSortFailure);
                query = string.IsNullOrEmpty(sord) || sord == "asc" ? orderBuilderFailure.Asc : orderBuilderFailure.Desc;
            }

            // The total is counted before paging, so records holds the full match count, not the
            // page size.
            records = query.RowCount();

            if (records > 0)
            {
                // Pages are 1-based: rows 20 and page 3 skip 40 and take 20. Page 0 or less gives
                // a negative offset, so no skip is applied; a negative rows value means no limit.
                int offset = (rows * (page - 1));
                if (offset >= 0)
                    query.Skip(offset);

                if (rows >= 0)
                    query.Take(rows);
            }
            // AliasToBean fills AgentEnrollInfo by matching each projection alias to a property
            // name.
            var result = query.TransformUsing(Transformers.AliasToBean<AgentEnrollInfo>()).List<AgentEnrollInfo>();
            QueryUtils.Clean(query);
            return result;
        }

        /// <summary>
        /// Wraps the four-argument overload and discards the restriction lambda it returns, for
        /// callers that need only the projection.
        /// </summary>
        private IProjection GetProjection(NHibernate.IQueryOver<AgentPoco, AgentPoco> query, string name, ref string[] tablesJoined)
        {
            System.Func<string, object> restrictionLambda;
            return GetProjection(query, name, ref tablesJoined, out restrictionLambda);
        }
    }
}
