/*
 * Builds NHibernate queries over agent rows for enrollment handling. GetProjection maps a grid
 * field name to three things: a column projection, an optional string-to-value converter and the
 * joins that column needs. FilterQuery uses it to turn a JsonFilter's rules into one criterion,
 * added on top of a base restriction that hides enrolled and removed agents. A string array passed
 * by ref through these calls records which joins already exist, so each join is added to a query
 * only once. Private builders for waiting, removable, discoverable and not-enrolled agents each
 * narrow legacy agents to given states and identifiers, and their public wrappers either list or
 * count the rows; the remaining methods read distinct strings, clear Removed on some waiting
 * agents and fetch VNC details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Criterion;
using Miletia.Dao.Models;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Manager.Common.Domain.RemoteServices;
using Miletia.Manager.Common.Domain.RemoteServices.ReadOnly;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using NHibernate;

namespace Miletia.Dao.Repository.Common
{
    public partial class DaoAgent : DaoBase<AgentPoco, int>
    {
        /// <summary>
        /// For a name not listed in the switch, this returns a null projection and a null
        /// converter. A converter is set only for Id, AgentIdentifier, Failure and Unenrolled,
        /// whose filter text must be parsed; every other field is compared as raw text. Projections
        /// refer to the root alias agent, so the query must have been created with an alias
        /// variable named agent, as GetRemovableQuery does.
        /// </summary>
        private IProjection GetProjection(IQueryOver<AgentPoco, AgentPoco> query, string name, ref string[] tablesJoined, out Func<string, object> convert)
        {
            IProjection projection = null;
            AgentEnrollInfo enrollInfo = null;

            // These variables are never read. NHibernate takes their names from the lambdas as
            // aliases, so agent, inventory, computer and operatingSystem must carry the same names
            // in the projection and join calls.
            AgentPoco agent = null;

            InventoryPoco inventory = null;
            ComputerPoco computer = null;
            OperatingSystemPoco operatingSystem = null;

            // A null list is treated as no joins yet, which lets a caller start with null.
            if (tablesJoined == null)
            {
                tablesJoined = new string[] { };
            }

            string[] fieldsToJoin = null;

            convert = null;

            switch (name)
            {
                case "Id":
                    projection = Projections.Property(() => agent.Id).WithAlias(() => enrollInfo.Id);
                    // Unparseable text becomes 0, so "12a" filters on Id 0 instead of throwing.
                    convert = (string value) =>
                    {
                        int parsedId;
                        return int.TryParse(value, out parsedId) ? parsedId : 0;
                    };
                    break;

                case "AgentIdentifier":
                    projection = Projections.Property(() => agent.AgentIdentifier).WithAlias(() => enrollInfo.AgentIdentifier);
                    convert = (string value) =>
                    {
                        Guid parsedAgentId;
                        // Text that is not a valid Guid becomes Guid.Empty.
                        return Guid.TryParse(value, out parsedAgentId) ? parsedAgentId : Guid.Empty;
                    };
                    break;

                case "Failure":

                    // Yields false when DuplicationReason equals NoDuplication and true for any
                    // other value, so Failure is true for duplicated agents.
                    projection = Projections
                        .Conditional(
                            Restrictions.Eq(
                                Projections.Property(() => agent.DuplicationReason),
                                (int)DuplicationReason.NoDuplication
                            ),
                            Projections.Constant(false),
                            Projections.Constant(true)
                        ).WithAlias(() => enrollInfo.Failure);

                    convert = (string value) =>
                    {
                        bool tmp;
                        // Only text that parses as a boolean true gives true; "1" or "yes" give
                        // false.
                        return bool.TryParse(value, out tmp) && tmp;
                    };

                    break;

                case "Unenrolled":
                    // Unenrolled is read straight from the IsLocalServer column.
                    projection = Projections.Property(() => agent.IsLocalServer).WithAlias(() => enrollInfo.Unenrolled);

                    convert = (string value) =>
                    {
                        bool tmp;
                        return bool.TryParse(value, out tmp) && tmp;
                    };
                    break;
                // ----------------------------------------------------------
                // Computer

                case "Manufacturer":
                case "Computer.Manufacturer":
                    projection = Projections.Property(() => computer.Manufacturer).WithAlias(() => enrollInfo.Manufacturer);
                    // Computer is reached through inventory, so inventory is listed first and is
                    // joined before computer.
                    fieldsToJoin = new string[] { "inventory", "computer" };
                    break;

                case "Model":
                case "Computer.Model":
                    projection = Projections.Property(() => computer.Model).WithAlias(() => enrollInfo.Model);
                    fieldsToJoin = new string[] { "inventory", "computer" };
                    break;

                // ----------------------------------------------------------
                // Enrollment State

                case "EnrollmentState":
                // This spelling maps to the same EnrollementState column as "EnrollmentState".
                case "Tag.EnrollementState":
                    projection = Projections.Property(() => agent.EnrollementState).WithAlias(() => enrollInfo.EnrollmentState);
                    break;

                // ------------------------------------------
                // Write Filter

                case "WriteFilterType":
                    projection = Projections.Property(() => agent.WriteFilterType).WithAlias(() => enrollInfo.WriteFilterType);
                    break;

                case "Hostname":
                    projection = Projections.Property(() => agent.MachineName).WithAlias(() => enrollInfo.Hostname);
                    break;

                case "IpAddress":
                    projection = Projections.Property(() => agent.IpAddress).WithAlias(() => enrollInfo.IpAddress);
                    break;

                case "MacAddress":
                    projection = Projections.Property(() => agent.MacAddress).WithAlias(() => enrollInfo.MacAddress);
                    break;

                //operatingsystem
                case "OperatingSystem":
                case "Computer.OperatingSystem":
                    projection = Projections.Property(() => operatingSystem.OsName).WithAlias(() => enrollInfo.OperatingSystem);
                    fieldsToJoin = new string[] { "inventory", "operatingSystem" };
                    break;

                case "Version":
                case "AgentVersion":
                    projection = Projections.Property(() => agent.DeviceAgentVersion).WithAlias(() => enrollInfo.Version);
                    break;

                case "FirstView":
                case "FirstViewDateTime":
                    projection = Projections.Property(() => agent.CreateDate).WithAlias(() => enrollInfo.FirstView);
                    break;

                case "LastView":
                case "LastViewDateTime":
                    // A correlated subquery selects LastPulse from the pulse row whose agent_Id
                    // equals the outer agent's Id, so no join entry is needed here.
                    projection = Projections.SubQuery(QueryOver.Of<LastPulsePoco>()
                                         .Select(x => x.LastPulse)
                                         .Where(Restrictions.EqProperty(Projections.Property<LastPulsePoco>(x => x.agent_Id), Projections.Property(() => agent.Id)))
                    ).WithAlias(() => enrollInfo.LastView);
                    break;

                case "Tag.Tag1":
                case "Tag1":
                    projection = Projections.Property(() => agent.Tag1).WithAlias(() => enrollInfo.Tag1);
                    break;

                case "Tag.Tag2":
                case "Tag2":
                    projection = Projections.Property(() => agent.Tag2).WithAlias(() => enrollInfo.Tag2);
                    break;

                case "Tag.Tag3":
                case "Tag3":
                    projection = Projections.Property(() => agent.Tag3).WithAlias(() => enrollInfo.Tag3);
                    break;

                case "Tag.Tag4":
                case "Tag4":
                    projection = Projections.Property(() => agent.Tag4).WithAlias(() => enrollInfo.Tag4);
                    break;

                case "Tag.Tag5":
                case "Tag5":
                    projection = Projections.Property(() => agent.Tag5).WithAlias(() => enrollInfo.Tag5);
                    break;

                case "Removed":
                    projection = Projections.Property(() => agent.Removed);
                    break;
            }

            // Example, starting from an empty list: asking for Manufacturer joins inventory and
            // computer and records both. A later Model call finds both recorded and joins nothing,
            // and a later OperatingSystem call adds only operatingSystem.
            if (fieldsToJoin != null)
            {
                foreach (string toJoin in fieldsToJoin)
                {
                    if (!tablesJoined.Contains(toJoin))
                    {
                        switch (toJoin)
                        {
                            case "inventory":
                                // QueryOver registers the join on the builder the caller passed
                                // in, so the caller's query gains it even though only the local
                                // parameter is reassigned.
                                query = query.JoinAlias(() => agent.Inventory, () => inventory);
                                break;

                            case "computer":
                                query = query.JoinAlias(() => inventory.Computer, () => computer);
                                break;

                            case "operatingSystem":
                                query = query.JoinAlias(() => inventory.OperatingSystem, () => operatingSystem);
                                break;
                        }

                        // Arrays are fixed size, so the list is rebuilt with the new entry and
                        // written back through ref for the next call.
                        IList<string> tmp = tablesJoined.ToList();
                        tmp.Add(toJoin);
                        tablesJoined = tmp.ToArray();
                    }
                }
            }

            return projection;
        }

        /// <summary>
        /// Pass the same tablesJoined array used for any other projections on this query, so that
        /// joins stay unique. Rules are combined left to right: with rules a, b, c and groupOp OR,
        /// the result is (a OR b) OR c.
        /// </summary>
        private void FilterQuery(IQueryOver<AgentPoco, AgentPoco> query, JsonFilter filters, ref string[] tablesJoined)
        {
            ICriterion realFilter = null;

            IProjection enrollmentStateProjection = GetProjection(query, "EnrollmentState", ref tablesJoined);
            ICriterion isNullCriterion = Restrictions.IsNull(enrollmentStateProjection);
            ICriterion notEnrolledCriterion = Restrictions.Not(Restrictions.Eq(enrollmentStateProjection, (int)EnrollementState.Enrolled));

            // at first, exclude enrolled and removed agents
            query = query.Where(Restrictions.Or(isNullCriterion, notEnrolledCriterion)).AndNot(x => x.Removed);

            if (filters != null)
            {
                foreach (JsonFilter.JsonValueFilter valueFilter in filters.rules)
                {
                    ICriterion filter = null;

                    // Data "5" and "0" are not matched against the state column directly. Both
                    // require no duplication (Failure = 0) and state NotEnrolled, and they differ
                    // only in IsLocalServer: 1 for "5" and 0 for "0".
                    if (valueFilter.field == "EnrollmentState" && valueFilter.data == "5")
                    {
                        ICriterion isFailure = Restrictions.Eq(GetProjection(query, "Failure", ref tablesJoined), 0);
                        ICriterion isUnenrolled = Restrictions.Eq(GetProjection(query, "Unenrolled", ref tablesJoined), 1);
                        ICriterion isNotEnrolled = Restrictions.Eq(enrollmentStateProjection, (int)EnrollementState.NotEnrolled);
                        filter = Restrictions.And(Restrictions.And(notEnrolledCriterion, isFailure), Restrictions.And(isUnenrolled, isNotEnrolled));
                    }
                    else if (valueFilter.field == "EnrollmentState" && valueFilter.data == "0")
                    {
                        ICriterion isFailure = Restrictions.Eq(GetProjection(query, "Failure", ref tablesJoined), 0);
                        ICriterion isNotUnenrolled = Restrictions.Eq(GetProjection(query, "Unenrolled", ref tablesJoined), 0);
                        ICriterion isNotEnrolled = Restrictions.Eq(enrollmentStateProjection, (int)EnrollementState.NotEnrolled);
                        filter = Restrictions.And(Restrictions.And(notEnrolledCriterion, isFailure), Restrictions.And(isNotUnenrolled, isNotEnrolled));
                    }
                    else if (valueFilter.field == "EnrollmentState" && valueFilter.data == "4")
                    {
                        // Data "4" compares the Failure projection, not the state column, against
                        // true using the rule's operator.
                        IProjection unenrolledProjection = GetProjection(query, "Failure", ref tablesJoined);
                        filter = GetCriterion(unenrolledProjection, valueFilter.op, true);
                    }
                    else
                    {
                        Func<string, object> convert;
                        IProjection proj = GetProjection(query, valueFilter.field, ref tablesJoined, out convert);
                        // Without a converter the raw string is compared, so text fields such as
                        // Hostname take the data exactly as typed.
                        object value = convert == null ? valueFilter.data : convert(valueFilter.data);

                        filter = GetCriterion(proj, valueFilter.op, value);
                    }

                    // The first rule starts the combined criterion, and each later rule is joined
                    // to it by groupOp, compared case-insensitively. A groupOp other than AND or
                    // OR leaves later rules out, so only the first rule applies.
                    if (realFilter == null)
                    {
                        realFilter = filter;
                    }
                    else
                    {
                        if (filters.groupOp.Equals("AND", StringComparison.InvariantCultureIgnoreCase))
                        {
                            realFilter = Restrictions.And(realFilter, filter);
                        }

                        if (filters.groupOp.Equals("OR", StringComparison.InvariantCultureIgnoreCase))
                        {
                            realFilter = Restrictions.Or(realFilter, filter);
                        }
                    }
                }

                if (realFilter != null)
                {
                    // This is added after the base restriction, so the rule filters can only
                    // narrow agents that are neither enrolled nor removed.
                    query.And(realFilter);
                }
            }
        }

        /// <summary>
        /// The Where drops rows holding the literal text "null". SQL NULL values also fail the
        /// &lt;&gt; comparison, so they are dropped too, and Distinct returns each remaining
        /// version string once.
        /// </summary>
        public IList<string> GetAllDistinctDotNetVersion()
        {
            return session.QueryOver<AgentPoco>()
                    .Select(Projections.Distinct(Projections.Property<AgentPoco>(x => x.DotNetFrameworkVersion)))
                    .Where(x => x.DotNetFrameworkVersion != "null")
                    .List<string>();
        }

        /// <summary>
        /// Selects legacy agents waiting for enrollment whose AgentIdentifier is in the given
        /// array. The list and count methods share this builder, so their results always agree.
        /// </summary>
        private IQueryOver<AgentPoco, AgentPoco> GetWaitingEnrollmentQuery(Guid[] agentIdentifiers)
        {
            AgentPoco agent = null;

            return session.QueryOver<AgentPoco>(() => agent)
                .Where(x => x.IsLegacy)
                .Where(x => x.EnrollementState == EnrollementState.WaitEnrollement)
                .WhereIn(x => x.AgentIdentifier, agentIdentifiers);
        }

        public virtual IList<AgentPoco> GetWaitingEnrollment(Guid[] agentIdentifiers)
        {
            return GetWaitingEnrollmentQuery(agentIdentifiers).List();
        }

        /// <summary>
        /// Selects legacy agents whose state is null, NotEnrolled or WaitUnenrollement, limited to
        /// the given identifiers. tablesJoined starts null because EnrollmentState needs no join.
        /// </summary>
        private IQueryOver<AgentPoco, AgentPoco> GetRemovableQuery(Guid[] agentIdentifiers)
        {
            string[] tablesJoined = null;
            AgentPoco agent = null;
            var query = session.QueryOver<AgentPoco>(() => agent);

            IProjection stateProj = GetProjection(query, "EnrollmentState", ref tablesJoined);

            ICriterion notEnrolledCriterion = Restrictions.IsNull(stateProj);
            ICriterion pendingEnrollmentCriterion = Restrictions.Eq(stateProj, (int)EnrollementState.NotEnrolled);
            ICriterion pendingUnenrollmentCriterion = Restrictions.Eq(stateProj, (int)EnrollementState.WaitUnenrollement);
            ICriterion pendingCriterion = Restrictions.Or(pendingEnrollmentCriterion, pendingUnenrollmentCriterion);

            ICriterion criterion = Restrictions.Or(notEnrolledCriterion, pendingCriterion);

            return query.Where(x => x.IsLegacy).And(criterion).WhereIn(x => x.AgentIdentifier, agentIdentifiers);
        }

        /// <summary>
        /// As with the .NET versions, both the text "null" and SQL NULL are excluded, and each time
        /// zone string is returned once.
        /// </summary>
        public IList<string> GetAllDistinctTimeZone()
        {
            return session.QueryOver<AgentPoco>()
                    .Select(Projections.Distinct(Projections.Property<AgentPoco>(x => x.CurrentTimeZone)))
                    .Where(x => x.CurrentTimeZone != "null")
                    .List<string>();
        }

        public virtual IList<AgentPoco> GetRemovable(Guid[] agentIdentifiers)
        {
            return GetRemovableQuery(agentIdentifiers).List();
        }

        public virtual int CountWaitingEnrollment(Guid[] agentIdentifiers)
        {
            // RowCount runs the same restrictions as a count query instead of loading rows.
            return GetWaitingEnrollmentQuery(agentIdentifiers).RowCount();
        }

        public virtual int CountRemovable(Guid[] agentIdentifiers)
        {
            return GetRemovableQuery(agentIdentifiers).RowCount();
        }

        public virtual int CountDiscoverable(Guid[] agentIdentifiers)
        {
            return GetDiscoverableQuery(agentIdentifiers).RowCount();
        }

        /// <summary>
        /// Requires IsLocalServer to be true, which is the only difference from
        /// GetNotEnrolledQuery, where it must be false.
        /// </summary>
        private IQueryOver<AgentPoco, AgentPoco> GetDiscoverableQuery(Guid[] agentIdentifiers)
        {
            AgentPoco agent = null;
            return session.QueryOver<AgentPoco>(() => agent)
                .Where(x => x.IsLegacy)
                .Where(x => x.IsLocalServer)
                .Where(x => x.EnrollementState == EnrollementState.NotEnrolled)
                .WhereIn(x => x.AgentIdentifier, agentIdentifiers);
        }

        public virtual IList<AgentPoco> GetDiscoverable(Guid[] agentIdentifiers)
        {
            return GetDiscoverableQuery(agentIdentifiers).List();
        }

        private IQueryOver<AgentPoco, AgentPoco> GetNotEnrolledQuery(Guid[] agentIdentifiers)
        {
            AgentPoco agent = null;
            return session.QueryOver<AgentPoco>(() => agent)
                .Where(x => x.IsLegacy)
                .WhereNot(x => x.IsLocalServer)
                .Where(x => x.EnrollementState == EnrollementState.NotEnrolled)
                .WhereIn(x => x.AgentIdentifier, agentIdentifiers);
        }

        public virtual int CountNotEnrolled(Guid[] agentIdentifiers)
        {
            return GetNotEnrolledQuery(agentIdentifiers).RowCount();
        }

        /// <summary>
        /// Loads legacy agents that are waiting for enrollment with Licence NotAnObstacle, then
        /// sets Removed to false and calls Update on each one in turn. An empty result changes
        /// nothing.
        /// </summary>
        public void ResetBlockedLicenses()
        {
            var list = session.QueryOver<AgentPoco>()
                .Where(x => x.IsLegacy)
                .And(x => x.Licence == LicenseType.NotAnObstacle)
                .And(x => x.EnrollementState == EnrollementState.WaitEnrollement)
                .List();

            if(list.Count > 0)
            {
                foreach(var agent in list)
                {
                    agent.Removed = false;
                    Update(agent);
                }
            }
        }

        /// <summary>
        /// Joins VNC details to their last-pulse row and filters on the agent id; the Type column
        /// is compared with the enum value's name as text. UniqueResult returns null when no row
        /// matches and throws when more than one matches.
        /// </summary>
        public VncDetailsPoco GetVncDetails(int agentId)
        {
            VncDetailsPoco details = null;
            LastPulseConnectivityPoco lastPulseDetails = null;

            return QueryUtils.CreateCriteria<VncDetailsPoco>(session, () => details)
                .Add(Restrictions.Eq(Projections.Property(() => details.Type), RemoteServiceType.VNC.ToString()))
                .CreateCriteria(() => details.LastPulseDetails, () => lastPulseDetails)
                .Add(Restrictions.Eq(Projections.Property(() => lastPulseDetails.agent_Id), agentId))
                .UniqueResult<VncDetailsPoco>();
        }
    }
}
