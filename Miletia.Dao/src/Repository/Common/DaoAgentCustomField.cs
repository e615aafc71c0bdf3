/*
 * Runs NHibernate queries for the link rows that store a custom field value on an agent, and for
 * related custom field data. It provides a paged, user-scoped grid listing of custom fields,
 * lookups of agent values by field and agent, and lists of the distinct values stored for each
 * field type. It also resolves one agent's value, falling back to the deepest group that defines
 * one. Every method queries through the session inherited from DaoBase, and GetAllForGrid also
 * passes the inherited transaction to the scope filter.
 */
#region Using directives

using System.Collections.Generic;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Inventory.CustomField;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Utils;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using Miletia.Manager.Common.Domain.Config.ReadOnly;

#endregion

namespace Miletia.Dao.Repository.Common
{
    /// <summary>
    /// Repository for entity CustomFieldAgent
    /// </summary>
    public class DaoAgentCustomField : DaoBase<CustomFieldAgentPoco, int>
    {
        /// <summary>
        /// The transaction is handed to DaoBase, and the methods below rely on the session and
        /// transaction members it exposes.
        /// </summary>
        public DaoAgentCustomField(DaoTransaction transaction) : base(transaction)
        {
        }

        /// <summary>
        /// Gets the installed and enabled custom fields for the grid, restricted to the scope of the given user.
        /// </summary>
        /// <param name="user">the user to check scoping</param>
        /// <param name="limit">pagination params</param>
        /// <param name="count">returns total count possible</param>
        /// <param name="onlyAvailable">Returns only available custom fields ?</param>
        /// <param name="sidx">the sorting column</param>
        /// <param name="sord">the sorting direction</param>
        /// <param name="filters">Filtering filters</param>
        public IList<CustomFieldTablePoco> GetAllForGrid(UserPoco user, RequestLimit limit, out int count, bool onlyAvailable, string sidx = null, string sord = null, JsonFilter filters = null)
        {
            var ret = new List<CustomFieldTablePoco>();
            // Only rows that are not removed, have a full licence and are enrolled become
            // candidates, before any scope or user filter is applied.
            var rootQuery = session.QueryOver<CustomFieldTablePoco>().Where(x => !x.Removed && x.Licence == LicenseType.Full
                                                                                 && x.EnrollementState == EnrollementState.Enrolled);

            // Stays null for super admins, so they see every candidate row with no scope
            // restriction.
            QueryOver<CustomFieldTablePoco, CustomFieldTablePoco> scopeQuery = null;

            // For other users, a subquery collects the Ids of the rows whose agent group view
            // falls within the groups that FilterOnUserScope allows.
            if (!ManagerCommon.IsSuperAdmin(user))
            {
                // Never assigned; the lambda that refers to it only gives NHibernate the alias
                // name for the joined group view.
                AgentGroupViewPoco AgentGroupView = null;

                // Distinct collapses the duplicates that appear when one row joins to several
                // group views, so the IN list holds each Id once.
                scopeQuery = QueryOver.Of<CustomFieldTablePoco>()
                .JoinAlias(x => x.AgentGroupView, () => AgentGroupView)
                .Select(Projections.Distinct(Projections.Property<CustomFieldTablePoco>(s => s.Id)));

                //Apply scope restrictions : to what groups the user is allowed to access
                QueryUtils.FilterOnUserScope(scopeQuery, user, AgentGroupView, transaction);
            }

            if (scopeQuery != null)
            {
                // Keeps only root rows whose Id appears in the scoped subquery result.
                rootQuery.WithSubquery.WhereProperty(x => x.Id).In(scopeQuery);
            }

            // The filters, sort column, sort direction and paging are handed to the base
            // FinalizeQuery, which also sets the total count.
            return FinalizeQuery(rootQuery, filters, out count, limit, sidx, sord);
        }

        /// <summary>
        /// The join alias on CustomField is what lets the Removed check reach the related field.
        /// SingleOrDefault returns null when no link row exists and throws if more than one
        /// matches.
        /// </summary>
        public CustomFieldAgentPoco GetForOneAgentAndCustomField(int agentId, int customFieldId)
        {
            CustomFieldPoco CustomField = null;
            return session.QueryOver<CustomFieldAgentPoco>().JoinAlias(x => x.CustomField, () => CustomField).Where(x => x.Agent.Id == agentId && x.CustomField.Id == customFieldId)
                          .And(x => !x.CustomField.Removed)
                          .SingleOrDefault();
        }

        /// <summary>
        /// The inner criteria joins the custom field and keeps only the given field when it is not
        /// removed. The outer CreateCriteria then joins Agent so the agent Ids can be restricted
        /// through QueryUtils.In.
        /// </summary>
        public IList<CustomFieldAgentPoco> GetCustomFieldForAgents(CustomFieldPoco customField, IList<int> agents)
        {
            CustomFieldAgentPoco entity = null;
            CustomFieldPoco customFieldEntity = null;
            AgentPoco agentEntity = null;
            return QueryUtils.CreateCriteria(
                QueryUtils
                        .CreateCriteria(session, () => entity)
                        .CreateCriteria(() => entity.CustomField, () => customFieldEntity)
                        .Add(Restrictions.Eq(Projections.Property(() => customFieldEntity.Id), customField.Id))
                        .Add(Restrictions.Eq(Projections.Property(() => customFieldEntity.Removed), false)),
                   () => entity.Agent, () => agentEntity
                   )
                   .Add(QueryUtils.In(() => agentEntity.Id, agents))
                   .List<CustomFieldAgentPoco>();
        }

        /// <summary>
        /// Compares the field by entity reference, so rows match on its identifier. Unlike the
        /// lookups above, this query does not exclude removed fields.
        /// </summary>
        public IList<CustomFieldAgentPoco> GetAllForOneCustomField(CustomFieldPoco customField)
        {
            CustomFieldPoco CustomField = null;
            return session.QueryOver<CustomFieldAgentPoco>().JoinAlias(x => x.CustomField, () => CustomField).Where(x => x.CustomField == customField).List();
        }

        /// <summary>
        /// Returns each distinct stored value across all non-removed fields of one type, skipping
        /// null and empty strings. Values are always returned as strings, whatever the field type.
        /// </summary>
        private IList<string> GetAllDistinctValues(CustomFieldType customFieldType)
        {
            CustomFieldValuePoco entity = null;
            CustomFieldPoco customFieldEntity = null;

            return QueryUtils
                   .CreateQuery<CustomFieldValuePoco>(() => entity)
                   .CreateCriteria(() => entity.CustomField, () => customFieldEntity)
                   .Add(Restrictions.Eq(Projections.Property(() => customFieldEntity.Removed), false))
                   .Add(Restrictions.Eq(Projections.Property(() => customFieldEntity.CustomFieldType), customFieldType))
                   .Add(Restrictions.IsNotNull(Projections.Property(() => entity.Value)))
                   .Add(Restrictions.Not(Restrictions.Eq(Projections.Property(() => entity.Value), string.Empty)))
                   .SetProjection(Projections.Distinct(Projections.Property(() => entity.Value)))
                   .GetExecutableCriteria(session).List<string>();
        }

        /// <summary>
        /// This wrapper and the four below it each fix the type passed to GetAllDistinctValues.
        /// </summary>
        public IList<string> GetAllDistinctNumber()
        {
            return GetAllDistinctValues(CustomFieldType.Number);
        }

        public IList<string> GetAllDistinctText()
        {
            return GetAllDistinctValues(CustomFieldType.Text);
        }

        public IList<string> GetAllDistinctBool()
        {
            return GetAllDistinctValues(CustomFieldType.Bool);
        }

        public IList<string> GetAllDistinctDate()
        {
            return GetAllDistinctValues(CustomFieldType.Date);
        }

        public IList<string> GetAllDistinctFile()
        {
            return GetAllDistinctValues(CustomFieldType.File);
        }

        /// <summary>
        /// Gets the value of a custom field for an agent, falling back to the value set on the deepest of its groups
        /// </summary>
        public string GetCustomFieldValue(int agentId, int customFieldId)
        {
            //still using criteria because linq doesnt work on mssql but criteria using strings dont supports unions
            AgentPoco entity = null;
            // The outer query is rooted on the single agent with the given Id. The two correlated
            // subqueries below refer to this row through the entity alias.
            var criteria = QueryUtils.CreateQuery<AgentPoco>(() => entity)
                                     .Add(Restrictions.Eq(Projections.Property(() => entity.Id), agentId));

            // Each alias stands for one of the agent's seven group levels. They are joined with
            // left outer joins, so an agent with no group at some level still yields its row, with
            // nulls there, instead of being dropped.
            GroupManual gl1 = null;
            GroupManual gl2 = null;
            GroupManual gl3 = null;
            GroupManual gl4 = null;
            GroupManual gl5 = null;
            GroupManual gl6 = null;
            GroupManual gl7 = null;

            //add in the agent groups so we can request they custom fields propagated by the group
            criteria.CreateCriteria(() => entity.GroupLevel1, () => gl1, JoinType.LeftOuterJoin)
                    .CreateCriteria(() => entity.GroupLevel2, () => gl2, JoinType.LeftOuterJoin)
                    .CreateCriteria(() => entity.GroupLevel3, () => gl3, JoinType.LeftOuterJoin)
                    .CreateCriteria(() => entity.GroupLevel4, () => gl4, JoinType.LeftOuterJoin)
                    .CreateCriteria(() => entity.GroupLevel5, () => gl5, JoinType.LeftOuterJoin)
                    .CreateCriteria(() => entity.GroupLevel6, () => gl6, JoinType.LeftOuterJoin)
                    .CreateCriteria(() => entity.GroupLevel7, () => gl7, JoinType.LeftOuterJoin);

            CustomFieldGroupPoco sq1Entity = null;
            GroupManual groupSubquery1Entity = null;
            CustomFieldPoco customFieldSubquery1Entity = null;

            // A correlated subquery that picks the group values for this field whose group equals
            // any of the agent's seven group levels. A null level matches nothing. Ordering by
            // Level descending and taking one row picks the deepest group. For example, if the
            // level 1 and level 3 groups both hold a value, the level 3 value wins.
            var groupCustomFieldSubQuery = Projections.SubQuery(
                QueryUtils.CreateQuery<CustomFieldGroupPoco>(() => sq1Entity)
                          .CreateCriteria(() => sq1Entity.CustomField, () => customFieldSubquery1Entity)
                          .Add(Restrictions.Eq(Projections.Property(() => customFieldSubquery1Entity.Id), customFieldId))
                          .CreateCriteria(() => sq1Entity.Group, () => groupSubquery1Entity)

                          .Add(Restrictions.Disjunction()
                                           .Add(Restrictions.EqProperty(Projections.Property(() => groupSubquery1Entity.Id), Projections.Property(() => gl1.Id)))
                                           .Add(Restrictions.EqProperty(Projections.Property(() => groupSubquery1Entity.Id), Projections.Property(() => gl2.Id)))
                                           .Add(Restrictions.EqProperty(Projections.Property(() => groupSubquery1Entity.Id), Projections.Property(() => gl3.Id)))
                                           .Add(Restrictions.EqProperty(Projections.Property(() => groupSubquery1Entity.Id), Projections.Property(() => gl4.Id)))
                                           .Add(Restrictions.EqProperty(Projections.Property(() => groupSubquery1Entity.Id), Projections.Property(() => gl5.Id)))
                                           .Add(Restrictions.EqProperty(Projections.Property(() => groupSubquery1Entity.Id), Projections.Property(() => gl6.Id)))
                                           .Add(Restrictions.EqProperty(Projections.Property(() => groupSubquery1Entity.Id), Projections.Property(() => gl7.Id)))
                                  )
                          .AddOrder(Order.Desc(Projections.Property(() => groupSubquery1Entity.Level)))
                          .SetProjection(Projections.Property(() => sq1Entity.Value)).SetFirstResult(0).SetMaxResults(1));

            CustomFieldAgentPoco sq2Entity = null;
            AgentPoco agentSubquery2Entity = null;
            CustomFieldPoco customFieldSubquery2Entity = null;

            // A correlated subquery that picks the agent's own value for this field, matched on
            // the outer agent Id, and takes the first row.
            var agentCustomFieldSubQuery = Projections.SubQuery(
                QueryUtils.CreateQuery<CustomFieldAgentPoco>(() => sq2Entity)
                          .CreateCriteria(() => sq2Entity.CustomField, () => customFieldSubquery2Entity)
                          .Add(Restrictions.Eq(Projections.Property(() => customFieldSubquery2Entity.Id), customFieldId))
                          .CreateCriteria(() => sq2Entity.Agent, () => agentSubquery2Entity)
                          .Add(Restrictions.EqProperty(Projections.Property(() => agentSubquery2Entity.Id), Projections.Property(() => entity.Id)))
                          .SetProjection(Projections.Property(() => sq2Entity.Value)).SetFirstResult(0).SetMaxResults(1));

            // The agent's own value wins. When it is null, either because no row exists or because
            // the stored value is null, the group value is used instead. For example, agent value
            // "A" with group value "B" gives "A", while no agent row with group value "B" gives
            // "B".
            var condition = Projections.Conditional(Restrictions.IsNull(agentCustomFieldSubQuery), groupCustomFieldSubQuery, agentCustomFieldSubQuery);

            // The outer query yields one row per agent, and limiting it to one keeps UniqueResult
            // happy.
            criteria.SetProjection(condition)
                    .SetFirstResult(0).SetMaxResults(1);

            // Returns null when the agent does not exist or when neither the agent nor any of its
            // groups holds a value.
            return criteria.GetExecutableCriteria(session).UniqueResult<string>();
        }


        /// <summary>
        /// Matches on the Ids of the given field and agent, not on the references. UniqueResult
        /// returns null when no link row exists.
        /// </summary>
        public CustomFieldAgentPoco Get(CustomFieldPoco customField, AgentPoco agent)
        {
            CustomFieldAgentPoco entity = null;
            AgentPoco agentEntity = null;
            CustomFieldPoco customFieldEntity = null;
            return QueryUtils
                   .CreateQuery(() => entity)
                   .CreateCriteria(() => entity.CustomField, () => customFieldEntity)
                   .Add(Restrictions.Eq(Projections.Property(() => customFieldEntity.Id), customField.Id))
                   .CreateCriteria(() => entity.Agent, () => agentEntity)
                   .Add(Restrictions.Eq(Projections.Property(() => agentEntity.Id), agent.Id))
                   .GetExecutableCriteria(session)
                   .UniqueResult<CustomFieldAgentPoco>();
        }

    }
}
