/*
 * Reads and queries custom field records through the NHibernate session inherited from DaoBase. A
 * field becomes visible to a group when one of its GroupsGranted entries is the root group or lies
 * in that group's hierarchy. Per-group values live in CustomFieldGroupPoco rows, and per-agent
 * values in CustomFieldAgentPoco rows. Inherited values are resolved by taking the matching group
 * row with the greatest Level. Most lookups skip fields flagged Removed, but the two lookups that
 * return a CustomFieldGroupPoco do not check that flag. Every method builds its own query from its
 * arguments, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using Miletia.Dao.Grids;
using Miletia.Dao.Models.CustomFields;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.File;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Inventory.CustomField;
using Miletia.Manager.Common.Domain.Inventory.ReadOnly;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Utils;

namespace Miletia.Dao.Repository.Common
{
    /// <summary>
    /// Repository keyed by int id for CustomFieldPoco. Its queries are built with QueryOver, with
    /// ICriteria, or with the detached-criteria helpers in QueryUtils, all running on the shared
    /// session.
    /// </summary>
    public class DaoCustomField : DaoBase<CustomFieldPoco, int>
    {
        /// <summary>
        /// A field granted to the group with this name passes every visibility filter below,
        /// whatever group or scope is being checked.
        /// </summary>
        private const string RootGroupName = GroupManual.ROOT_GROUP;

        public DaoCustomField(DaoTransaction transaction) : base(transaction)
        {
        }

        /// <summary>
        /// Limits the query to fields that are not removed. It then hands the query, the filters,
        /// the paging limit and the sort column and direction to FinalizeQuery, which also fills
        /// count.
        /// </summary>
        public IList<CustomFieldPoco> GetAll(RequestLimit limit, out int count, bool onlyAvailable, string sidx = null,string sord = null, JsonFilter filters = null)
        {
            var query = session.QueryOver<CustomFieldPoco>()
                .Where(x => !x.Removed);

            return FinalizeQuery(query, filters, out count, limit, sidx, sord);
        }

        public IList<CustomFieldPoco> GetNotRemoved()
        {
            return session.QueryOver<CustomFieldPoco>().Where(x => !x.Removed).List();
        }

        /// <summary>
        /// SingleOrDefault returns null when no field matches and throws when more than one does.
        /// With no filters, the call succeeds only while at most one field is not removed.
        /// </summary>
        public CustomFieldPoco Get(JsonFilter filters = null)
        {
            var query = session.QueryOver<CustomFieldPoco>()
                .Where(x => !x.Removed);
            
            if (filters != null)
            {
                // The request filters are added on top of the not-removed condition.
                query.QueryFromRequest(filters);
            }

            return query.SingleOrDefault();
        }

        /// <summary>
        /// Matches the exact name among fields that are not removed. The lookup assumes such names
        /// are unique, which callers can enforce with CheckIfNameAlreadyExists.
        /// </summary>
        public CustomFieldPoco Get(string fieldName)
        {
            return session.QueryOver<CustomFieldPoco>()
                .Where(x => x.CustomFieldName == fieldName && !x.Removed)
                .SingleOrDefault();
        }

        /// <summary>
        /// The field with the given id is left out, so saving a field under its own current name is
        /// not reported as a duplicate. When checking a new field, pass an id that no stored field
        /// has.
        /// </summary>
        public bool CheckIfNameAlreadyExists(string customFieldName, int customFieldId)
        {
            return session.QueryOver<CustomFieldPoco>()
                .Where(x => !x.Removed)
                .And(x => x.CustomFieldName == customFieldName)
                .And(x => x.Id != customFieldId)
                .RowCount() > 0;
        }

        public IList<CustomFieldPoco> GetAllCustomFieldFromType(CustomFieldType type)
        {
            // Both sides are cast to int, so the enum is compared by its numeric value in the
            // generated SQL.
            return session.QueryOver<CustomFieldPoco>()
                .Where(x => !x.Removed)
                .And(x => (int) x.CustomFieldType == (int) type)
                .List();
        }

        public bool HasCustomFieldFromType(CustomFieldType type)
        {
            // Same condition as GetAllCustomFieldFromType, but it only counts the rows: true when
            // at least one field of the type is not removed.
            return session.QueryOver<CustomFieldPoco>()
                .Where(x => !x.Removed)
                .And(x => (int) x.CustomFieldType == (int) type)
                .RowCount() > 0;
        }

        public bool HasCustomField()
        {
            return session.QueryOver<CustomFieldPoco>()
                .Where(x => !x.Removed)
                .RowCount() > 0;
        }

        /// <summary>
        /// Returns one CustomFieldModel per visible field for the group, with six correlated scalar
        /// subqueries filling the value and file columns. Value, FileId and FileSize come from the
        /// row set on groupManual itself. InheritedValue, InheritedFileId and InheritedFileSize
        /// come from the row on the ancestor in groupManual.Ascendants with the greatest Level.
        /// </summary>
        public IList<CustomFieldModel> GetCustomFieldsForGroup(GroupManual groupManual)
        {
            // These null locals are never read as values. NHibernate takes alias names from the
            // lambdas that mention them. The subquery-1 and subquery-2 sets keep the inherited and
            // the own subqueries apart, and each set is reused across three separate detached
            // criteria.
            CustomFieldModel model = null;
            CustomFieldPoco entity = null;
            GroupManual groupEntity = null;
            DetachedCriteria subQuery1Criteria, subQuery2Criteria;
            CustomFieldGroupPoco subQuery1Entity = null, subQuery2Entity = null;
            GroupManual groupSubQuery1Entity = null, groupSubQuery2Entity = null;
            CustomFieldFilePoco fileSubQuery1Entity = null, fileSubQuery2Entity = null;
            CustomFieldPoco customFieldSubQuery1Entity = null, customFieldSubQuery2Entity = null;

            try
            {
                // Inherited value: finds the group rows for the outer field (correlated on
                // entity.Id) whose group is in Ascendants, orders them by Level descending and
                // projects Value from the first. For example, with rows on ancestors of Level 1
                // and Level 2, the Level 2 value wins.
                subQuery1Criteria = QueryUtils.CreateCriteria<GroupManual>(
                QueryUtils.CreateCriteria<CustomFieldPoco>(
                    QueryUtils.CreateSubQuery<CustomFieldGroupPoco>(() => subQuery1Entity),
                    () => subQuery1Entity.CustomField,
                    () => customFieldSubQuery1Entity
                ).Add(Restrictions.EqProperty(
                    Projections.Property(() => customFieldSubQuery1Entity.Id),
                    Projections.Property(() => entity.Id))),
                () => subQuery1Entity.Group,
                () => groupSubQuery1Entity
            ).Add(QueryUtils.In(Projections.Property(() => groupSubQuery1Entity.Id), groupManual.Ascendants))
            .AddOrder(Order.Desc(Projections.Property(() => groupSubQuery1Entity.Level)))
            .SetProjection(Projections.Property(() => subQuery1Entity.Value))
            .SetFirstResult(0)
            .SetMaxResults(1);

                // Same correlated join and ordering as the inherited value, but it joins the row's
                // File and projects the file id of the top row.
                subQuery2Criteria = QueryUtils.CreateCriteria<CustomFieldFilePoco>(
                QueryUtils.CreateCriteria<GroupManual>(
                    QueryUtils.CreateCriteria<CustomFieldPoco>(
                        QueryUtils.CreateSubQuery<CustomFieldGroupPoco>(() => subQuery1Entity),
                        () => subQuery1Entity.CustomField,
                        () => customFieldSubQuery1Entity
                    ).Add(Restrictions.EqProperty(
                        Projections.Property(() => customFieldSubQuery1Entity.Id),
                        Projections.Property(() => entity.Id))),
                    () => subQuery1Entity.Group,
                    () => groupSubQuery1Entity
                ).Add(QueryUtils.In(Projections.Property(() => groupSubQuery1Entity.Id), groupManual.Ascendants))
                .AddOrder(Order.Desc(Projections.Property(() => groupSubQuery1Entity.Level))),
                () => subQuery1Entity.File,
                () => fileSubQuery1Entity
            ).SetProjection(Projections.Property(() => fileSubQuery1Entity.Id)).SetFirstResult(0).SetMaxResults(1);

            // Copy of the inherited file-id subquery that projects TotalSize instead.
            var subQuery3Criteria = QueryUtils.CreateCriteria<CustomFieldFilePoco>(
                QueryUtils.CreateCriteria<GroupManual>(
                    QueryUtils.CreateCriteria<CustomFieldPoco>(
                        QueryUtils.CreateSubQuery<CustomFieldGroupPoco>(() => subQuery1Entity),
                        () => subQuery1Entity.CustomField,
                        () => customFieldSubQuery1Entity
                    ).Add(Restrictions.EqProperty(
                        Projections.Property(() => customFieldSubQuery1Entity.Id),
                        Projections.Property(() => entity.Id))),
                    () => subQuery1Entity.Group,
                    () => groupSubQuery1Entity
                ).Add(QueryUtils.In(Projections.Property(() => groupSubQuery1Entity.Id), groupManual.Ascendants))
                .AddOrder(Order.Desc(Projections.Property(() => groupSubQuery1Entity.Level))),
                () => subQuery1Entity.File,
                () => fileSubQuery1Entity
            ).SetProjection(Projections.Property(() => fileSubQuery1Entity.TotalSize)).SetFirstResult(0).SetMaxResults(1);

            // Own file id: the correlated row is limited to the group whose id equals
            // groupManual.Id, so ancestors are ignored and no ordering is needed.
            var subQuery4Criteria = QueryUtils.CreateCriteria<CustomFieldFilePoco>(
                QueryUtils.CreateCriteria<GroupManual>(
                    QueryUtils.CreateCriteria<CustomFieldPoco>(
                        QueryUtils.CreateSubQuery<CustomFieldGroupPoco>(() => subQuery2Entity),
                        () => subQuery2Entity.CustomField,
                        () => customFieldSubQuery2Entity
                    ).Add(Restrictions.EqProperty(
                        Projections.Property(() => customFieldSubQuery2Entity.Id),
                        Projections.Property(() => entity.Id))),
                    () => subQuery2Entity.Group,
                    () => groupSubQuery2Entity
                ).Add(Restrictions.Eq(Projections.Property(() => groupSubQuery2Entity.Id), groupManual.Id)),
                () => subQuery2Entity.File,
                () => fileSubQuery2Entity
            ).SetProjection(Projections.Property(() => fileSubQuery2Entity.Id)).SetFirstResult(0).SetMaxResults(1);

            // Own file size: same restriction to groupManual.Id as the own file id, projecting
            // TotalSize.
            var subQuery5Criteria = QueryUtils.CreateCriteria<CustomFieldFilePoco>(
                QueryUtils.CreateCriteria<GroupManual>(
                    QueryUtils.CreateCriteria<CustomFieldPoco>(
                        QueryUtils.CreateSubQuery<CustomFieldGroupPoco>(() => subQuery2Entity),
                        () => subQuery2Entity.CustomField,
                        () => customFieldSubQuery2Entity
                    ).Add(Restrictions.EqProperty(
                        Projections.Property(() => customFieldSubQuery2Entity.Id),
                        Projections.Property(() => entity.Id))),
                    () => subQuery2Entity.Group,
                    () => groupSubQuery2Entity
                ).Add(Restrictions.Eq(Projections.Property(() => groupSubQuery2Entity.Id), groupManual.Id)),
                () => subQuery2Entity.File,
                () => fileSubQuery2Entity
            ).SetProjection(Projections.Property(() => fileSubQuery2Entity.TotalSize)).SetFirstResult(0).SetMaxResults(1);

            // Own value: projects Value from the row set directly on groupManual. It stays null
            // when the group has no row, even if an ancestor has one.
            var subQuery6Criteria = QueryUtils.CreateCriteria<GroupManual>(
                QueryUtils.CreateCriteria<CustomFieldPoco>(
                    QueryUtils.CreateSubQuery<CustomFieldGroupPoco>(() => subQuery2Entity),
                    () => subQuery2Entity.CustomField,
                    () => customFieldSubQuery2Entity
                ).Add(Restrictions.EqProperty(
                    Projections.Property(() => customFieldSubQuery2Entity.Id),
                    Projections.Property(() => entity.Id))),
                () => subQuery2Entity.Group,
                () => groupSubQuery2Entity
            ).Add(Restrictions.Eq(Projections.Property(() => groupSubQuery2Entity.Id), groupManual.Id))
            .SetProjection(Projections.Property(() => subQuery2Entity.Value))
            .SetFirstResult(0)
            .SetMaxResults(1);

            // Outer query: fields that are not removed, joined to GroupsGranted and kept when the
            // granted group is the root or is in groupManual.Hierarchy. The scalar columns and
            // subqueries are aliased to CustomFieldModel properties, and AliasToBean fills each
            // model by those names.
            return QueryUtils.List<CustomFieldPoco, CustomFieldModel>(
                    QueryUtils.CreateCriteria<GroupManual>(
                            QueryUtils
                                .CreateQuery<CustomFieldPoco>(() => entity)
                                .Add(Restrictions.Eq(
                                    Projections.Property(() => entity.Removed), false)),
                            () => entity.GroupsGranted,
                            () => groupEntity
                        ).Add(Restrictions.Disjunction()
                            .Add(Restrictions.Eq(Projections.Property(() => groupEntity.Name), RootGroupName))
                            .Add(QueryUtils.In(Projections.Property(() => groupEntity.Id), groupManual.Hierarchy)
                        )
                    ).SetProjection(
                        Projections.ProjectionList().Add(Projections.Property(() => entity.Id), () => model.Id)
                            .Add(Projections.Property(() => entity.CustomFieldName), () => model.Name)
                            .Add(Projections.Property(() => entity.CustomFieldType), () => model.Type)
                            .Add(Projections.Property(() => entity.Description), () => model.Description)
                            .Add(Projections.SubQuery(subQuery1Criteria), () => model.InheritedValue)
                            .Add(Projections.SubQuery(subQuery6Criteria), () => model.Value)
                            .Add(Projections.SubQuery(subQuery2Criteria), () => model.InheritedFileId)
                            .Add(Projections.SubQuery(subQuery4Criteria), () => model.FileId)
                            .Add(Projections.SubQuery(subQuery3Criteria), () => model.InheritedFileSize)
                            .Add(Projections.SubQuery(subQuery5Criteria), () => model.FileSize)
                    ).SetResultTransformer(Transformers.AliasToBean<CustomFieldModel>()),
                () => entity,
                session);
            }
            catch (Exception e)
            {
                // Any failure while building or running the query yields an empty list, so callers
                // cannot tell an error from a group with no fields.
                return new List<CustomFieldModel>();
            }
            
        }

        /// <summary>
        /// Returns a map from each requested group id to the fields visible to it. It uses two bulk
        /// queries instead of one query per group, and only values set on the group itself are
        /// filled in.
        /// </summary>
        public virtual IDictionary<int, IList<CustomFieldModel>> GetPublicFieldsForGroups(IList<GroupManual> groups)
        {
            // Every requested group gets an entry, even if it ends up with no fields. A group id
            // repeated in the input makes ToDictionary throw ArgumentException.
            var map = groups.ToDictionary(
                g => g.Id,
                g => (IList<CustomFieldModel>) new List<CustomFieldModel>());
            // With no groups there is nothing to look up, so the hierarchy load and both queries
            // are skipped.
            if (groups.Count == 0)
                return map;

            // The hierarchy is loaded once and asked for each group's AncestorsAndSelf ids. Those
            // id sets drive both the query filter and the per-group filtering further down.
            var groupHierarchy = PublicApiGroupHierarchy.Load(session);
            var hierarchies = groups.ToDictionary(g => g.Id, g => groupHierarchy.AncestorsAndSelf(g.Id));
            // The union of all groups' id sets lets a single field query cover every requested
            // group.
            var visibleGroupIds = hierarchies.Values.SelectMany(ids => ids).Distinct().ToArray();

            // Yields one row per field and matching grant, shaped as [field id, field name, grant
            // group id, grant group name]. A field granted to several matching groups therefore
            // appears in several rows.
            var fieldRows = session.CreateCriteria<CustomFieldPoco>("field")
                .CreateAlias("GroupsGranted", "grantGroup")
                .Add(Restrictions.Eq("Removed", false))
                .Add(Restrictions.Or(
                    Restrictions.Eq("grantGroup.Name", RootGroupName),
                    QueryUtils.In(Projections.Property("grantGroup.Id"), visibleGroupIds)))
                .SetProjection(
                    Projections.ProjectionList()
                        .Add(Projections.Property("Id"))
                        .Add(Projections.Property("CustomFieldName"))
                        .Add(Projections.Property("grantGroup.Id"))
                        .Add(Projections.Property("grantGroup.Name")))
                .List<object[]>();

            // Values are read only for the requested groups themselves, not their ancestors, and
            // keyed by (group id, field id). If several rows share a key, the first one read is
            // kept.
            var valueOverrides = session.CreateCriteria<CustomFieldGroupPoco>()
                .Add(QueryUtils.In(Projections.Property("Group.Id"), groups.Select(g => g.Id)))
                .SetProjection(
                    Projections.ProjectionList()
                        .Add(Projections.Property("Group.Id"))
                        .Add(Projections.Property("CustomField.Id"))
                        .Add(Projections.Property("Value")))
                .List<object[]>()
                .GroupBy(row => Tuple.Create((int) row[0], (int) row[1]))
                .ToDictionary(rows => rows.Key, rows => (string) rows.First()[2]);

            foreach (var groupId in groups.Select(group => group.Id))
            {
                // For each group, a row counts when its grant is the root group or lies in that
                // group's own id set. Rows are then grouped by field id so each field is taken
                // once.
                foreach (var field in fieldRows.Where(row =>
                    (string) row[3] == RootGroupName || hierarchies[groupId].Contains((int) row[2]))
                    .GroupBy(row => (int) row[0]).Select(rows => rows.First()))
                {
                    // When the group has no value row, TryGetValue leaves value null. For example,
                    // a group with id 7 that has a row for field 5 with value "x" gets Value "x"
                    // for field 5, and null for a root-granted field 9 it never set.
                    valueOverrides.TryGetValue(Tuple.Create(groupId, (int) field[0]), out var value);
                    // A field granted to two groups in the same hierarchy matches twice but is
                    // added once.
                    map[groupId].Add(new CustomFieldModel
                    {
                        Id = (int) field[0],
                        Name = (string) field[1],
                        Value = value
                    });
                }
            }

            return map;
        }

        /// <summary>
        /// Joins the value row to its field and group by id and returns it. UniqueResult returns
        /// null when the field has no value for that group, and throws if more than one row
        /// matches.
        /// </summary>
        public CustomFieldGroupPoco Get(CustomFieldPoco customField, GroupManual groupManual)
        {
            CustomFieldGroupPoco entity = null;
            CustomFieldPoco customFieldEntity = null;
            GroupManual groupEntity = null;

            return
                QueryUtils.CreateCriteria<GroupManual>
                    (
                        QueryUtils.CreateCriteria<CustomFieldPoco>
                            (
                                QueryUtils.CreateCriteria<CustomFieldGroupPoco>(session, () => entity),
                                () => entity.CustomField,
                                () => customFieldEntity
                            )
                            .Add(Restrictions.Eq(Projections.Property(() => customFieldEntity.Id), customField.Id)),
                        () => entity.Group,
                        () => groupEntity
                    )
                        .Add(Restrictions.Eq(Projections.Property(() => groupEntity.Id), groupManual.Id))
                        .UniqueResult<CustomFieldGroupPoco>();
        }

        /// <summary>
        /// Fields that are not removed, of the given type, whose id is in the supplied array.
        /// </summary>
        public IList<CustomFieldPoco> GetAll(int[] customFields, CustomFieldType customFieldType)
        {
            CustomFieldPoco entity = null;
            return QueryUtils.CreateCriteria(session, () => entity)
                .Add(Restrictions.Eq(Projections.Property(() => entity.Removed), false))
                .Add(Restrictions.Eq(Projections.Property(() => entity.CustomFieldType), customFieldType))
                .Add(QueryUtils.In(Projections.Property(() => entity.Id), customFields))
                .List<CustomFieldPoco>();
        }

        /// <summary>
        /// Builds an OR of the ids of the agent's GroupLevel1 to GroupLevel7 groups, adding only
        /// the levels that are set. It then returns the field's value row on whichever of those
        /// groups has the greatest Level, or null when none has a row.
        /// </summary>
        public CustomFieldGroupPoco GetInheritedCustomField(CustomFieldPoco customField, AgentPoco agent)
        {
            CustomFieldGroupPoco entity = null;
            GroupManual groupEntity = null;
            CustomFieldPoco customFieldEntity = null;
            
            var disjunction = Restrictions.Disjunction();
            
            if (agent.GroupLevel1 != null)
                disjunction.Add(Restrictions.Eq(Projections.Property(() => groupEntity.Id),agent.GroupLevel1.Id));
            if (agent.GroupLevel2 != null)
                disjunction.Add(Restrictions.Eq(Projections.Property(() => groupEntity.Id),agent.GroupLevel2.Id));
            if (agent.GroupLevel3 != null)
                disjunction.Add(Restrictions.Eq(Projections.Property(() => groupEntity.Id),agent.GroupLevel3.Id));
            if (agent.GroupLevel4 != null)
                disjunction.Add(Restrictions.Eq(Projections.Property(() => groupEntity.Id),agent.GroupLevel4.Id));
            if (agent.GroupLevel5 != null)
                disjunction.Add(Restrictions.Eq(Projections.Property(() => groupEntity.Id),agent.GroupLevel5.Id));
            if (agent.GroupLevel6 != null)
                disjunction.Add(Restrictions.Eq(Projections.Property(() => groupEntity.Id),agent.GroupLevel6.Id));
            if (agent.GroupLevel7 != null)
                disjunction.Add(Restrictions.Eq(Projections.Property(() => groupEntity.Id),agent.GroupLevel7.Id));

            // The detached criteria is bound to the session with GetExecutableCriteria. Because
            // MaxResults is 1, UniqueResult sees at most one row.
            return QueryUtils.CreateCriteria<GroupManual>(
                QueryUtils.CreateCriteria<CustomFieldPoco>
                (
                    QueryUtils.CreateQuery<CustomFieldGroupPoco>(() => entity),
                    () => entity.CustomField,
                    () => customFieldEntity
                ).Add(Restrictions.Eq(Projections.Property(() =>
                    customFieldEntity.Id), customField.Id)),
                () => entity.Group,
                () => groupEntity
            ).Add(disjunction)
            .AddOrder(Order.Desc(Projections.Property(() => groupEntity.Level)))
            .SetFirstResult(0)
            .SetMaxResults(1).GetExecutableCriteria(session).UniqueResult<CustomFieldGroupPoco>();
        }

        /// <summary>
        /// Returns the fields, not removed, that are granted to the root group or to a group in the
        /// agent's group Hierarchy, optionally sorted. Sorting by Value uses the agent's own value
        /// when present, otherwise the value from the agent's group hierarchy.
        /// </summary>
        public IList<CustomFieldPoco> GetCustomFieldsForAgent(AgentPoco agent, string sidx, string sord)
        {
            CustomFieldPoco entity = null;
            GroupManual groupEntity = null;
            CustomFieldGroupPoco subQuery1Entity = null;
            CustomFieldAgentPoco subQuery2Entity = null;
            GroupManual groupSubQuery1Entity = null;
            AgentPoco agentSubQuery2Entity = null;
            CustomFieldPoco customFieldSubQuery1Entity = null;
            CustomFieldPoco customFieldSubQuery2Entity = null;

            try
            {
           // Group value for the outer field: the row on a group in agent.Group.Hierarchy with the
           // greatest Level, projecting Value. It is correlated on entity.Id like the group-level
           // subqueries above.
           var subQueryGroupLevelFiltered1 = Projections.SubQuery(
                QueryUtils.CreateCriteria<GroupManual>(
                    QueryUtils.CreateCriteria<CustomFieldPoco>(
                        QueryUtils.CreateSubQuery<CustomFieldGroupPoco>(() => subQuery1Entity),
                        () => subQuery1Entity.CustomField,
                        () => customFieldSubQuery1Entity
                    ).Add(Restrictions.EqProperty(Projections.Property(() => customFieldSubQuery1Entity.Id),
                        Projections.Property(() => entity.Id))),
                    () => subQuery1Entity.Group,
                    () => groupSubQuery1Entity
                ).Add(QueryUtils.In(Projections.Property(() => groupSubQuery1Entity.Id), agent.Group.Hierarchy))
                    .AddOrder(Order.Desc(Projections.Property(() => groupSubQuery1Entity.Level)))
                    .SetProjection(Projections.Property(() => subQuery1Entity.Value))
                    .SetFirstResult(0)
                    .SetMaxResults(1));

            // Agent value for the outer field: the CustomFieldAgentPoco row whose agent id equals
            // agent.Id.
            var subQueryAgentFiltered = Projections.SubQuery(
                        QueryUtils.CreateCriteria<AgentPoco>(
                            QueryUtils.CreateCriteria<CustomFieldPoco>(
                                QueryUtils.CreateSubQuery<CustomFieldAgentPoco>(() => subQuery2Entity),
                                () => subQuery2Entity.CustomField,
                                () => customFieldSubQuery2Entity
                            ).Add(Restrictions.EqProperty(Projections.Property(() => customFieldSubQuery2Entity.Id),
                                Projections.Property(() => entity.Id))),
                            () => subQuery2Entity.Agent,
                            () => agentSubQuery2Entity
                        ).Add(Restrictions.Eq(Projections.Property(() => agentSubQuery2Entity.Id), agent.Id))
                    .SetProjection(Projections.Property(() => subQuery2Entity.Value))
                    .SetFirstResult(0)
                    .SetMaxResults(1));

                // A CASE expression: when the agent value is null it yields the group value,
                // otherwise the agent value. It is used only as a sort key; the returned entities
                // carry no projected value.
                var subQueryCaseWhen = Projections.Conditional(Restrictions.IsNull(subQueryAgentFiltered), subQueryGroupLevelFiltered1, subQueryAgentFiltered);

                var query = QueryUtils.CreateCriteria<GroupManual>(
                    QueryUtils.CreateQuery<CustomFieldPoco>(() => entity).Add(Restrictions.Eq(Projections.Property(() => entity.Removed), false)),
                    () => entity.GroupsGranted,
                    () => groupEntity
                ).Add(Restrictions.Disjunction()
                    .Add(Restrictions.Eq(Projections.Property(() => groupEntity.Name), RootGroupName) )
                    .Add(QueryUtils.In(Projections.Property(() => groupEntity.Id),agent.Group.Hierarchy)
                ));

                // With a null or empty sidx no ORDER BY is added, and row order is left to the
                // database.
                if (!string.IsNullOrEmpty(sidx))
                {
                    IProjection projToUse;
                    switch (sidx)
                    {
                        case "CustomFieldName":
                            projToUse = Projections.Property(() => entity.CustomFieldName);
                            break;
                        case "CustomFieldType":
                            projToUse = Projections.Property(() => entity.CustomFieldType);
                            break;
                        case "Description":
                            projToUse = Projections.Property(() => entity.Description);
                            break;
                        case "Value":
                            projToUse = subQueryCaseWhen;
                            break;
                        // Any column name not listed here sorts by field id.
                        default:
                            projToUse = Projections.Property(() => entity.Id);
                            break;
                    }

                    // Only the exact string "asc" sorts ascending. Any other sord, including "ASC"
                    // or null, sorts descending.
                    var order = sord == "asc" ? Order.Asc(projToUse) : Order.Desc(projToUse);

                    query.AddOrder(order);
                }

                return QueryUtils.List(query, () => entity, session);
            }
            catch (Exception e)
            {
                // Errors are swallowed and turned into an empty list, as in
                // GetCustomFieldsForGroup.
                return new List<CustomFieldPoco>();
            }
            
        }

        /// <summary>
        /// Reads the custom field view rows through the ApplyUserScope,
        /// ApplyAgentEnrolledRestriction, ApplyAndroidRestrictions and ApplyBreadcrumb helpers,
        /// applied in that order. The list call also sets totalRows.
        /// </summary>
        public IList<CustomFieldViewPoco> GetAllForGrid(UserPoco user, GridParameters gridParameters, out int totalRows, int? breadcrumbGroup,
            Guid? breadcrumbDevice, bool excludeAndroidAgents)
        {
            CustomFieldViewPoco entity = null;
            return QueryUtils
                .CreateQuery<CustomFieldViewPoco>(() => entity)
                .ApplyUserScope(() => entity, user)
                .ApplyAgentEnrolledRestriction(() => entity)
                .ApplyAndroidRestrictions(() => entity, excludeAndroidAgents)
                .ApplyBreadcrumb(() => entity, breadcrumbGroup, breadcrumbDevice)
                .List(() => entity, session, out totalRows);
        }

        /// <summary>
        /// Email-type fields that are not removed, whose id is in customFields, and that are
        /// granted to the root group or to a group whose id is in scope.
        /// </summary>
        public IList<CustomFieldPoco> GetEmailCustomFields(int[] customFields, int[] scope)
        {
            CustomFieldPoco entity = null;
            GroupManual groupEntity = null;

            ICriterion conditionIn = Restrictions.Disjunction()
                .Add(Restrictions.Eq(Projections.Property(() => groupEntity.Name), RootGroupName))
                .Add(QueryUtils.In(Projections.Property(() => groupEntity.Id), scope));

            return QueryUtils.CreateCriteria<GroupManual>(QueryUtils.CreateCriteria(session, () => entity)
                    .Add(Restrictions.Eq(Projections.Property(() => entity.Removed), false))
                    .Add(Restrictions.Eq(Projections.Property(() => entity.CustomFieldType),
                        CustomFieldType.Email))
                    .Add(QueryUtils.In(Projections.Property(() => entity.Id), customFields)),
                        () => entity.GroupsGranted, () => groupEntity)
                .Add(conditionIn)
                .List<CustomFieldPoco>();
        }

        /// <summary>
        /// Email-type fields that are not removed and are visible to the user, optionally narrowed
        /// further by scope.
        /// </summary>
        public IList<CustomFieldPoco> GetAllEmailCustomFields(UserPoco user, int[] scope = null)
        {
            CustomFieldPoco entity = null;
            GroupManual groupEntity = null;
            var junction = Restrictions.Disjunction()
                .Add(Restrictions.Eq(Projections.Property(() => groupEntity.Name), RootGroupName));

            // Users who are neither super admin nor holders of all group rights are limited to
            // their own scope. For example, a requested scope {2,5,8} and a user scope {5,8,9}
            // give {5,8}. With no requested scope, the user scope is used as is.
            if (!ManagerCommon.IsSuperAdmin(user) && !ManagerCommon.hasAllGroupRights(user))
            {
                int[] userScope = user.GetScope();
                scope = scope != null ? scope.Intersect(userScope).ToArray() : userScope;
            }

            // A null scope at this point, possible only for a privileged user who passed none,
            // adds no group condition. In that case only root-granted fields are returned.
            if (scope != null)
            {
                junction=junction.Add(QueryUtils.In(Projections.Property(() => groupEntity.Id), scope));
            }
            
            // The join to GroupsGranted gives one row per matching grant, and DistinctRootEntity
            // collapses these so each field is returned once.
            return QueryUtils.CreateCriteria<GroupManual>(QueryUtils.CreateCriteria(session, () => entity)
                    .Add(Restrictions.Eq(Projections.Property(() => entity.Removed), false))
                    .Add(Restrictions.Eq(Projections.Property(() => entity.CustomFieldType),
                        CustomFieldType.Email)),
                () => entity.GroupsGranted, () => groupEntity)
                .Add(junction)
                .SetResultTransformer(Transformers.DistinctRootEntity)
                .List<CustomFieldPoco>();
        }
    }
}
