/*
 * Reads and counts agent identity records through NHibernate, mostly by filtering on agent
 * identifiers and on the enrollment state of the related agent row. The queries for not enrolled,
 * discoverable, waiting, removable and failed identities are each built once in a private method,
 * and a public method then either counts it with RowCount or lists it, so each count and its list
 * use the same filters. GetProjection maps AgentEnrollInfo property names to column or correlated
 * subquery projections and adds the computer join at most once; GetMatches uses it to fill
 * AgentEnrollInfo objects by alias. Other members find identities that match by SID or MAC
 * address, compute license totals in one aggregate query, and remove an identity's link to itself
 * before deleting it.
 */
namespace Miletia.Dao.Repository.Identity
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Miletia.Common.Agent;
    using Miletia.Common.Logging;
    using Miletia.Manager.Common.Utils;
    using Miletia.Manager.Common.Domain.Config;
    using Miletia.Manager.Common.Domain.Identity;
    using Miletia.Manager.Common.Domain.WebManager;
    using Models;
    using Models.Licenses;
    using NHibernate;
    using NHibernate.Criterion;
    using NHibernate.Transform;
    using Utils;
    using System.Reflection;
    using Miletia.Manager.Common.Domain.Config.ReadOnly;

    /// <summary>
    /// Data access for AgentIdentityPoco rows keyed by int; the session and transaction fields used
    /// below are not declared in this class and come from DaoBase.
    /// </summary>
    public class DaoAgentIdentity : DaoBase<AgentIdentityPoco, int>
    {
        #region Constructors

        public DaoAgentIdentity(DaoTransaction transaction)
            : base(transaction)
        {
        }
        #endregion

        #region Methods

        #region DaoBase Methods

        /// <summary>
        /// Returns null when no row has this agent identifier; SingleOrDefault throws if more than
        /// one row matches.
        /// </summary>
        public virtual AgentIdentityPoco Get(Guid agentIdentifier)
        {
            return session.QueryOver<AgentIdentityPoco>()
                            .Where(x => x.AgentIdentifier == agentIdentifier)
                            .SingleOrDefault();
        }

        /// <summary>
        /// True only when exactly one row carries the identifier; zero rows give false, and so do
        /// two or more.
        /// </summary>
        public virtual bool Exists(Guid agentIdentifier)
        {
            return session.QueryOver<AgentIdentityPoco>()
                            .Where(x => x.AgentIdentifier == agentIdentifier)
                            .RowCount() == 1;
        }

        /// <summary>
        /// Finds identities that look like the same machine as agentIdentity. It first counts
        /// stored rows with the same SID, and if there are more than five it matches on MAC
        /// addresses only. Example: seven rows with that SID set isGeneralized, so a row matches
        /// only if one of its network cards has a MAC from the non-removable list and its own SID
        /// is not Guid.Empty. With three such rows, a row also matches when its SID is equal and
        /// not empty.
        /// </summary>
        public virtual IList<AgentIdentityPoco> GetAllMatchingTo(AgentIdentity agentIdentity)
        {

            var logger = Logger.GetLogger(this, "AgentIdentifierSearchEngine");
            AgentIdentityPoco securityIdentityPoco = null;
            var securityIdentifierProjection = Projections.Property(() => securityIdentityPoco.SecurityIdentifier);
            // This count has no Guid.Empty filter, so an empty SID held by more than five rows
            // also switches the search to MAC-only matching.
            int matchResults = session.CreateCriteria(() => securityIdentityPoco)
                 .Add(Restrictions.Eq(securityIdentifierProjection, agentIdentity.SecurityIdentifier))
                 .SetProjection(Projections.RowCount()).UniqueResult<int>();

            var isGeneralized = matchResults > 5;
            AgentIdentityPoco projectIdentityPoco = null;
            NetworkCardIdentityPoco network = null;
            // Only the MAC addresses that ManagerCommon reports as not removable take part in the
            // MAC criterion.
            var macsToConsider = ManagerCommon.GetNotRemovableMacAddresses(agentIdentity);

            var sidProjection = Projections.Property(() => projectIdentityPoco.SecurityIdentifier);
            var macProjection = Projections.Property(() => network.MacAddress);
            ICriterion sidCriterion = Restrictions.Eq(sidProjection, agentIdentity.SecurityIdentifier);
            // Used in both branches, so an identity whose stored SID is Guid.Empty can never match
            // on SID, and in the generalized branch it never matches at all.
            ICriterion excludeGuidEmptyCriterion = Restrictions.Not(Restrictions.Eq(sidProjection, Guid.Empty));
            ICriterion macCriterion = Restrictions.In(macProjection, macsToConsider);
            ICriterion query;
            if (isGeneralized)
            {
                logger.Info($"Ignore SID {agentIdentity.SecurityIdentifier} for getting all matching agents => may not generalized...");
                query = Restrictions.And(macCriterion, excludeGuidEmptyCriterion);
            }
            else
            {
                logger.Info($"Include SID {agentIdentity.SecurityIdentifier} for getting all matching agents");

                var sidQuery = Restrictions.And(excludeGuidEmptyCriterion, sidCriterion);
                query = Restrictions.Or(macCriterion, sidQuery);
            }

            // The NetworkCards subcriteria is an inner join, so identities without any network
            // card are not returned even when their SID matches. An identity can also appear once
            // per joined card row that passes the criterion.
            return session.CreateCriteria<AgentIdentityPoco>(() => projectIdentityPoco)
                .CreateCriteria(() => projectIdentityPoco.NetworkCards, () => network)
                .Add(query)
                .List<AgentIdentityPoco>();
        }

        /// <summary>
        /// Identifiers with no stored row are simply absent from the result; the order is whatever
        /// the database returns.
        /// </summary>
        public virtual IList<AgentIdentityPoco> Get(Guid[] agentIdentifiers)
        {
            return session.QueryOver<AgentIdentityPoco>()
                            .WhereIn(x => x.AgentIdentifier, agentIdentifiers)
                            .List();
        }

        /// <summary>
        /// Overload for callers that need only the projection; the parse delegate is discarded.
        /// </summary>
        private IProjection GetProjection(IQueryOver<AgentIdentityPoco, AgentIdentityPoco> query, string name, ref string[] tablesJoined)
        {
            Func<string, object> convert;
            return GetProjection(query, name, ref tablesJoined, out convert);
        }

        /// <summary>
        /// Turns an AgentEnrollInfo property name into a projection whose alias is that same
        /// property name, so AliasToBean can fill it; names that are not handled return null.
        /// QueryOver takes alias names from the lambda variable names, so identityAlias here refers
        /// to the root alias that the caller created under the same name. tablesJoined carries the
        /// joins already added to query across calls and is replaced with a new array, not changed
        /// in place, when a join is added.
        /// </summary>
        private IProjection GetProjection(IQueryOver<AgentIdentityPoco, AgentIdentityPoco> query, string name, ref string[] tablesJoined, out Func<string, object> convert)
        {
            IProjection projection = null;
            AgentEnrollInfo enrollInfoAlias = null;
            AgentIdentityPoco identityAlias = null;
            ComputerIdentityPoco computerAlias = null;

            if (tablesJoined == null)
            {
                tablesJoined = new string[0];
            }
            string onTable = null;
            // convert stays null for names without a parse rule, such as Hostname, the computer
            // columns and the subquery columns.
            convert = null;

            switch (name)
            {
                case nameof(AgentEnrollInfo.Id):
                    projection = Projections.Property(() => identityAlias.Id).WithAlias(() => enrollInfoAlias.Id);
                    // Parses filter text into the column's type; text that is not an integer, such
                    // as "12a", becomes 0.
                    convert = value =>
                    {
                        int parsed;
                        return int.TryParse(value, out parsed) ? parsed : 0;
                    };
                    break;
                case nameof(AgentEnrollInfo.AgentIdentifier):
                    projection = Projections.Property(() => identityAlias.AgentIdentifier).WithAlias(() => enrollInfoAlias.AgentIdentifier);
                    convert = value =>
                    {
                        int parsed;
                        return int.TryParse(value, out parsed) ? parsed : 0;
                    };
                    break;
                case nameof(AgentEnrollInfo.Failure):
                    projection = Projections.Property(() => identityAlias.Failure).WithAlias(() => enrollInfoAlias.Failure);
                    convert = value =>
                    {
                        // Only text that bool.TryParse reads as true, such as "True" or "true",
                        // gives true; "1" or "yes" give false.
                        bool parsed;
                        return bool.TryParse(value, out parsed) && parsed;
                    };
                    break;
                case nameof(AgentEnrollInfo.Unenrolled):
                    projection = Projections.Property(() => identityAlias.Unenrolled).WithAlias(() => enrollInfoAlias.Unenrolled);
                    convert = value =>
                    {
                        bool parsed;
                        return bool.TryParse(value, out parsed) && parsed;
                    };
                    break;
                case nameof(AgentEnrollInfo.Manufacturer):
                    projection = Projections.Property(() => computerAlias.Manufacturer).WithAlias(() => enrollInfoAlias.Manufacturer);
                    // Computer columns need the join added after the switch; this string records
                    // that join in tablesJoined.
                    onTable = "computer";
                    break;
                case nameof(AgentEnrollInfo.Model):
                    projection = Projections.Property(() => computerAlias.Model).WithAlias(() => enrollInfoAlias.Model);
                    onTable = "computer";
                    break;
                case nameof(AgentEnrollInfo.EnrollmentState):
                    // Correlated scalar subquery that selects the EnrollementState of the
                    // AgentPoco row with the same agent identifier, or null when there is no such
                    // row. GetRemovableQuery and GetFailuresQuery rely on that null case.
                    projection = Projections.SubQuery(
                        QueryOver.Of<AgentPoco>().Select(x => x.EnrollementState)
                            .Where(
                                Restrictions.EqProperty(Projections.Property<AgentPoco>(x => x.AgentIdentifier),
                                    Projections.Property(() => identityAlias.AgentIdentifier))))
                        .WithAlias(() => enrollInfoAlias.EnrollmentState);
                    break;
                case nameof(AgentEnrollInfo.WriteFilterType):
                    projection = Projections.SubQuery(
                        QueryOver.Of<AgentPoco>().Select(x => x.WriteFilterType)
                            .Where(
                                Restrictions.EqProperty(Projections.Property<AgentPoco>(x => x.AgentIdentifier),
                                    Projections.Property(() => identityAlias.AgentIdentifier))))
                        .WithAlias(() => enrollInfoAlias.WriteFilterType);
                    break;
                case nameof(AgentEnrollInfo.Hostname):
                    projection = Projections.Property(() => identityAlias.Hostname).WithAlias(() => enrollInfoAlias.Hostname);
                    break;
                case nameof(AgentEnrollInfo.IpAddress):
                    projection = Projections.Property(() => identityAlias.IpAddress).WithAlias(() => enrollInfoAlias.IpAddress);
                    break;
                case nameof(AgentEnrollInfo.MacAddress):
                    projection = Projections.Property(() => identityAlias.MacAddress).WithAlias(() => enrollInfoAlias.MacAddress);
                    break;
                case nameof(AgentEnrollInfo.OperatingSystem):
                    projection = Projections.Property(() => computerAlias.OperatingSystem).WithAlias(() => enrollInfoAlias.OperatingSystem);
                    onTable = "computer";
                    break;
                case nameof(AgentEnrollInfo.Version):
                    projection = Projections.Property(() => identityAlias.AgentVersion).WithAlias(() => enrollInfoAlias.Version);
                    break;
                case nameof(AgentEnrollInfo.FirstView):
                    projection = Projections.Property(() => identityAlias.FirstViewDateTime).WithAlias(() => enrollInfoAlias.FirstView);
                    break;
                case nameof(AgentEnrollInfo.LastView):
                    projection = Projections.Property(() => identityAlias.LastViewDateTime).WithAlias(() => enrollInfoAlias.LastView);
                    break;
            }

            // Adds each table's join at most once per query. Example: Manufacturer adds the join
            // and sets tablesJoined to ["computer"]; Model then finds the name already present and
            // only reuses computerAlias.
            if (onTable != null && tablesJoined.Contains(onTable) == false)
            {
                if (onTable == "computer")
                {
                    // JoinAlias defaults to an inner join, so once a computer column is projected,
                    // identities without a computer drop out of the result.
                    query.JoinAlias(() => identityAlias.Computer, () => computerAlias);
                }
                var list = tablesJoined.ToList();
                list.Add(onTable);
                tablesJoined = list.ToArray();
            }

            return projection;
        }

        /// <summary>
        /// Builds one projection for each public instance property of AgentEnrollInfo. A property
        /// shows up in the results only if GetProjection has a case for it; properties without a
        /// case keep their default values. Removed identities are excluded, and requested
        /// identifiers with no row are simply missing from the list.
        /// </summary>
        public virtual IList<AgentEnrollInfo> GetMatches(Guid[] agentIdentifiers)
        {
            AgentIdentityPoco identityAlias = null;

            // This variable has to be named identityAlias, because the projections built in
            // GetProjection refer to the root alias by that name.
            var query = session.QueryOver(() => identityAlias);

            string[] tablesJoined = null;
            var properties = new List<IProjection>();

            foreach (var prop in typeof(AgentEnrollInfo).GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                var projection = this.GetProjection(query, prop.Name, ref tablesJoined);
                if (projection != null)
                {
                    properties.Add(projection);
                }
            }

            query = query
                .Select(properties.ToArray())
                .WhereIn(x => x.AgentIdentifier, agentIdentifiers)
                .AndNot(x => x.Removed);

            // AliasToBean sets each AgentEnrollInfo property whose name equals a projection alias.
            var result = query.TransformUsing(Transformers.AliasToBean<AgentEnrollInfo>()).List<AgentEnrollInfo>();
            query.Clean();
            return result;
        }

        /// <summary>
        /// Selects identities whose agent row is NotEnrolled and that are neither unenrolled,
        /// failed nor removed. The subquery is correlated on AgentIdentifier and also limited to
        /// the requested identifiers, so an identity outside the array never qualifies.
        /// </summary>
        private IQueryOver<AgentIdentityPoco, AgentIdentityPoco> GetNotEnrolledQuery(Guid[] agentIdentifiers)
        {
            AgentIdentityPoco identityAlias = null;

            var agentIdentifiersToInclude = QueryOver.Of<AgentPoco>()
                .Select(x => x.AgentIdentifier)
                .WhereIn(x => x.AgentIdentifier, agentIdentifiers)
                .And(x => x.EnrollementState == EnrollementState.NotEnrolled)
                .And(Restrictions.EqProperty(
                    Projections.Property<AgentPoco>(x => x.AgentIdentifier),
                    Projections.Property(() => identityAlias.AgentIdentifier)));
            return session.QueryOver<AgentIdentityPoco>(() => identityAlias)
                            .WithSubquery.WhereProperty(x => x.AgentIdentifier).In(agentIdentifiersToInclude)
                            .AndNot(x => x.Unenrolled)
                            .AndNot(x => x.Failure)
                            .AndNot(x => x.Removed);
        }

        /// <summary>
        /// Runs the same query as GetNotEnrolled, so on the same data the count equals the length
        /// of that list.
        /// </summary>
        public virtual int CountNotEnrolled(Guid[] agentIdentifiers)
        {
            return GetNotEnrolledQuery(agentIdentifiers).RowCount();
        }

        /// <summary>
        /// Same filters as GetWaitingEnrollment.
        /// </summary>
        public virtual int CountWaitingEnrollment(Guid[] agentIdentifiers)
        {
            return GetWaitingEnrollmentQuery(agentIdentifiers).RowCount();
        }

        /// <summary>
        /// Not limited to any identifiers; it counts every identity that meets the failure filters.
        /// </summary>
        public virtual int CountFailures()
        {
            return GetFailuresQuery().RowCount();
        }

        /// <summary>
        /// Counts identities flagged Failure whose identifier belongs to an agent row that is
        /// NotEnrolled and whose EnrollementDate equals DateTime.MinValue. This subquery is not
        /// correlated: it yields the whole set of such identifiers once. The int count is cast to
        /// uint.
        /// </summary>
        public virtual uint GetIdentificationFailureQuantity()
        {
            AgentIdentityPoco entity = null;
            AgentPoco agentEntity = null;

            var subQuery = QueryUtils.CreateSubQuery<AgentPoco>(() => agentEntity).Add(Restrictions.Eq(Projections.Property(() => agentEntity.EnrollementState), EnrollementState.NotEnrolled))
                    .Add(Restrictions.Eq(Projections.Property(() => agentEntity.EnrollementDate), DateTime.MinValue))
                    .SetProjection(Projections.Property(() => agentEntity.AgentIdentifier));

            return (uint)(QueryUtils.CreateQuery<AgentIdentityPoco>(() => entity).Add(
                                              Restrictions.Eq(Projections.Property(() => entity.Failure), true))
                                              .Add(QueryUtils.PropertyIn<Guid>(() => entity.AgentIdentifier, subQuery))
                    .SetProjection(Projections.Count(() => entity.Id)).GetExecutableCriteria(session).UniqueResult<int>());
        }

        /// <summary>
        /// Counts identities that have no AgentPoco row with the same agent identifier, using a
        /// correlated NOT EXISTS. It does not read the Orphan flag that GetOrphans filters on, so
        /// the two can differ.
        /// </summary>
        public virtual uint GetOrphansQuantity()
        {
            AgentIdentityPoco entity = null;
            AgentPoco agentEntity = null;

            var subQuery = QueryUtils.CreateSubQuery<AgentPoco>(() => agentEntity).Add(
                Restrictions.EqProperty(Projections.Property(() => agentEntity.AgentIdentifier), Projections.Property(() => entity.AgentIdentifier)))
                .SetProjection(Projections.Id());

            return (uint)(QueryUtils.CreateQuery<AgentIdentityPoco>(() => entity).Add(Subqueries.NotExists(subQuery))
                    .SetProjection(Projections.Count(() => entity.Id)).GetExecutableCriteria(session).UniqueResult<int>());
        }

        /// <summary>
        /// Same filters as GetRemovable.
        /// </summary>
        public virtual int CountRemovable(Guid[] agentIdentifiers)
        {
            return GetRemovableQuery(agentIdentifiers).RowCount();
        }

        /// <summary>
        /// Same filters as GetDiscoverable.
        /// </summary>
        public virtual int CountDiscoverable(Guid[] agentIdentifiers)
        {
            return GetDiscoverableQuery(agentIdentifiers).RowCount();
        }

        /// <summary>
        /// Uses the same correlated NotEnrolled subquery as GetNotEnrolledQuery, but here the
        /// identity must be flagged Unenrolled; the Failure flag is not checked.
        /// </summary>
        private IQueryOver<AgentIdentityPoco, AgentIdentityPoco> GetDiscoverableQuery(Guid[] agentIdentifiers)
        {
            AgentIdentityPoco identityAlias = null;

            var agentIdentifiersToInclude = QueryOver.Of<AgentPoco>()
                .Select(x => x.AgentIdentifier)
                .WhereIn(x => x.AgentIdentifier, agentIdentifiers)
                .And(x => x.EnrollementState == EnrollementState.NotEnrolled)
                .And(Restrictions.EqProperty(Projections.Property<AgentPoco>(x => x.AgentIdentifier), Projections.Property(() => identityAlias.AgentIdentifier)));
            return session.QueryOver<AgentIdentityPoco>(() => identityAlias).WithSubquery.WhereProperty(x => x.AgentIdentifier)
                .In(agentIdentifiersToInclude)
                .And(x => x.Unenrolled)
                .AndNot(x => x.Removed);
        }

        public virtual IList<AgentIdentityPoco> GetDiscoverable(Guid[] agentIdentifiers)
        {
            return GetDiscoverableQuery(agentIdentifiers).List();
        }

        public virtual IList<AgentIdentityPoco> GetNotEnrolled(Guid[] agentIdentifiers)
        {
            return GetNotEnrolledQuery(agentIdentifiers).List();
        }

        /// <summary>
        /// Selects identities whose agent row is Waiting and that are not removed; the Unenrolled
        /// and Failure flags are not checked here.
        /// </summary>
        private IQueryOver<AgentIdentityPoco, AgentIdentityPoco> GetWaitingEnrollmentQuery(Guid[] agentIdentifiers)
        {
            AgentIdentityPoco identityAlias = null;

            var agentIdentifiersToInclude = QueryOver.Of<AgentPoco>()
                .Select(x => x.AgentIdentifier)
                .WhereIn(x => x.AgentIdentifier, agentIdentifiers)
                .And(x => x.EnrollementState == EnrollementState.Waiting)
                .And(Restrictions.EqProperty(Projections.Property<AgentPoco>(x => x.AgentIdentifier), Projections.Property(() => identityAlias.AgentIdentifier)));
            return session.QueryOver<AgentIdentityPoco>(() => identityAlias).WithSubquery.WhereProperty(x => x.AgentIdentifier)
                .In(agentIdentifiersToInclude)
                .AndNot(x => x.Removed);
        }

        public virtual IList<AgentIdentityPoco> GetWaitingEnrollment(Guid[] agentIdentifiers)
        {
            return GetWaitingEnrollmentQuery(agentIdentifiers).List();
        }

        /// <summary>
        /// An identity is removable when its agent's state is NotEnrolled or Failure, or when it
        /// has no agent row at all, because the subquery then returns null. Waiting and Enrolled
        /// agents are left out. EnrollmentState needs no join, so tablesJoined stays unused here.
        /// </summary>
        private IQueryOver<AgentIdentityPoco, AgentIdentityPoco> GetRemovableQuery(Guid[] agentIdentifiers)
        {
            string[] tablesJoined = null;
            AgentIdentityPoco identityAlias = null;
            var query = session.QueryOver(() => identityAlias);
            // identityAlias has to keep this name, because the correlated subquery built in
            // GetProjection refers to it by name.
            var projection = GetProjection(query, nameof(AgentEnrollInfo.EnrollmentState), ref tablesJoined);

            var isNull = Restrictions.IsNull(projection);
            var isNotEnrolled = Restrictions.Eq(projection, (int)EnrollementState.NotEnrolled);
            var isFailure = Restrictions.Eq(projection, (int)EnrollementState.Failure);

            var enrollmentStatesToInclude = Restrictions.Or(isNotEnrolled, isFailure);
            var criteria = Restrictions.Or(isNull, enrollmentStatesToInclude);

            query = query.Where(criteria);

            return query.WhereIn(x => x.AgentIdentifier, agentIdentifiers).AndNot(x => x.Removed);
        }

        public virtual IList<AgentIdentityPoco> GetRemovable(Guid[] agentIdentifiers)
        {
            return GetRemovableQuery(agentIdentifiers).List();
        }

        /// <summary>
        /// Selects identities flagged Failure and not removed whose agent is NotEnrolled or has no
        /// agent row. Example: a Failure identity whose agent is Waiting, Enrolled or in the
        /// Failure state is left out.
        /// </summary>
        private IQueryOver<AgentIdentityPoco, AgentIdentityPoco> GetFailuresQuery()
        {
            string[] tablesJoined = null;
            AgentIdentityPoco identityAlias = null;
            var query = session.QueryOver(() => identityAlias);
            var projection = GetProjection(query, nameof(AgentEnrollInfo.EnrollmentState), ref tablesJoined);

            var isNull = Restrictions.IsNull(projection);
            var notEnrolled = Restrictions.Eq(projection, (int)EnrollementState.NotEnrolled);

            var notWaiting = Restrictions.Or(isNull, notEnrolled);

            return query.Where(notWaiting).And(x => x.Failure).AndNot(x => x.Removed);
        }

        public virtual IList<AgentIdentityPoco> GetFailures()
        {
            return this.GetFailuresQuery().List();
        }

        /// <summary>
        /// Returns the given identifiers that have a stored row which is not removed; all others
        /// are dropped.
        /// </summary>
        public virtual IList<Guid> GetNotRemoved(IList<Guid> agentIdentifiers)
        {
            return session.QueryOver<AgentIdentityPoco>()
                            .Select(x => x.AgentIdentifier)
                            .WhereIn(x => x.AgentIdentifier, agentIdentifiers)
                            .AndNot(x => x.Removed)
                            .List<Guid>();
        }

        /// <summary>
        /// Returns the identifiers of identities whose Matches collection contains agentIdentity,
        /// compared by Id. An identity that lists itself in Matches is included too.
        /// </summary>
        public virtual IList<Guid> GetHavingMatch(AgentIdentityPoco agentIdentity)
        {
            AgentIdentityPoco matchAgentIdentity = null;

            return session.QueryOver<AgentIdentityPoco>()
                        .JoinAlias(x => x.Matches, () => matchAgentIdentity)
                        .Select(x => x.AgentIdentifier)
                        .Where(() => matchAgentIdentity.Id == agentIdentity.Id)
                        .List<Guid>();
        }

        /// <summary>
        /// Same join and filter as GetHavingMatch, but it loads the full entities.
        /// </summary>
        public virtual IList<AgentIdentityPoco> GetIsMatch(AgentIdentityPoco agentIdentity)
        {
            AgentIdentityPoco matchingAgentIdentity = null;

            return session.QueryOver<AgentIdentityPoco>()
                        .JoinAlias(x => x.Matches, () => matchingAgentIdentity)
                        .Where(() => matchingAgentIdentity.Id == agentIdentity.Id)
                        .List();
        }

        /// <summary>
        /// Filters on the stored Orphan flag, unlike GetOrphansQuantity.
        /// </summary>
        public IList<AgentIdentityPoco> GetOrphans()
        {
            return session.QueryOver<AgentIdentityPoco>().Where(x => x.Orphan).List();
        }

        /// <summary>
        /// Computes every license counter in one aggregate row over the non-removed,
        /// Permanent-licence rows of AgentEnrolledViewPoco; each counter adds 1 for each row that
        /// meets its condition. Example: 10 rows, 3 of them Android with 2 Waiting or Enrolled,
        /// plus 5 non-Android Enrolled rows, give LicensedAndroidDevices 2, TotalAndroidDevices 3,
        /// LicensedDevices 7 and TotalDevices 10. ScopedLicensedDevices is 7 with no user, or 5
        /// with excludeAndroidAgents.
        /// </summary>
        public LicenseUsage GetLicenseUsage(UserPoco userPoco = null, bool excludeAndroidAgents = false)
        {
            AgentEnrolledViewPoco agentPoco = null;
            LicenseUsage licenseUsage = null;
            var isAndroid = Restrictions.Eq(Projections.Property(() => agentPoco.OSFamily), OSFamily.Android);
            var isUnenrolled = isAndroid;

            var isWaitingOrEnrolled =
                Restrictions.Disjunction()
                    .Add(Restrictions.Eq(Projections.Property(() => agentPoco.EnrollementState), EnrollementState.Waiting))
                    .Add(Restrictions.Eq(Projections.Property(() => agentPoco.EnrollementState), EnrollementState.Enrolled));
            // isUnenrolled holds the same criterion as isAndroid, so this selects Waiting or
            // Enrolled Android rows.
            var licensedAndroidDevices = Restrictions.Conjunction().Add(isWaitingOrEnrolled).Add(isUnenrolled);
            var licensedDevices = Restrictions.Conjunction().Add(isWaitingOrEnrolled);

            // The exclusion is added only to licensedDevices, so it changes ScopedLicensedDevices
            // alone; LicensedDevices still counts Android rows.
            if (excludeAndroidAgents)
            {
                licensedDevices.Add(Restrictions.Not(isAndroid));
            }

            // The user scope also narrows only ScopedLicensedDevices. With no user, or no
            // criterion from QueryUtils, that counter differs from LicensedDevices only by the
            // Android exclusion.
            var scopeCriterion = (userPoco != null) ? QueryUtils.GetScopeCriterion(userPoco, () => agentPoco) : null;
            if (scopeCriterion != null)
            {
                licensedDevices.Add(scopeCriterion);
            }

            var licensedAndroidDevicesProjection = Projections.Sum(
                Projections.Conditional(
                    licensedAndroidDevices, Projections.Constant(1, NHibernate.NHibernateUtil.Int32), Projections.Constant(0, NHibernate.NHibernateUtil.Int32)));

            var totalAndroidDevices = Projections.Sum(
              Projections.Conditional(
                  isAndroid, Projections.Constant(1, NHibernate.NHibernateUtil.Int32), Projections.Constant(0, NHibernate.NHibernateUtil.Int32)));

            var scopedLicensedDevices = Projections.Sum(
                Projections.Conditional(
                    licensedDevices, Projections.Constant(1, NHibernate.NHibernateUtil.Int32), Projections.Constant(0, NHibernate.NHibernateUtil.Int32)));

            var licensedDevicesProjection = Projections.Sum(
                Projections.Conditional(
                    isWaitingOrEnrolled, Projections.Constant(1, NHibernate.NHibernateUtil.Int32), Projections.Constant(0, NHibernate.NHibernateUtil.Int32)));

            // SetMaxResults(1) suits the single aggregate row, which is mapped onto LicenseUsage
            // by its aliases.
            var le = session.CreateCriteria(() => agentPoco)
                .SetMaxResults(1)
                .Add(Restrictions.Eq(Projections.Property(() => agentPoco.Licence), LicenseType.Permanent))
                .Add(Restrictions.Eq(Projections.Property(() => agentPoco.Removed), false))
                .SetProjection(Projections.ProjectionList()
                    .Add(licensedAndroidDevicesProjection.WithAlias(() => licenseUsage.LicensedAndroidDevices))
                    .Add(totalAndroidDevices.WithAlias(() => licenseUsage.TotalAndroidDevices))
                    .Add(scopedLicensedDevices.WithAlias(() => licenseUsage.ScopedLicensedDevices))
                    .Add(licensedDevicesProjection.WithAlias(() => licenseUsage.LicensedDevices))
                    .Add(Projections.RowCount().WithAlias(() => licenseUsage.TotalDevices))).SetResultTransformer(Transformers.AliasToBean<LicenseUsage>())
                .UniqueResult<LicenseUsage>();
            return le;
        }

        #endregion

        #region DaoBase extended Methods

        /// <summary>
        /// If the identity lists itself in its own Matches collection, removes that link, saves the
        /// change with Update and commits the transaction before the base delete runs. Otherwise it
        /// goes straight to the base delete.
        /// </summary>
        public override bool Delete(AgentIdentityPoco agentIdentity)
        {
            // Forces the lazy collection to load, so the Contains check below sees the stored
            // members.
            if (!NHibernateUtil.IsInitialized(agentIdentity.Matches))
            {
                NHibernateUtil.Initialize(agentIdentity.Matches);
            }
            if (agentIdentity.Matches != null && agentIdentity.Matches.Contains(agentIdentity))
            {
                agentIdentity.Matches.Remove(agentIdentity);
                Update(agentIdentity);
                transaction.Commit();
            }
            return base.Delete(agentIdentity);
        }

        #endregion

        #endregion
    }
}
