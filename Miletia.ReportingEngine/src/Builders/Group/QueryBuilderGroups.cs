/*
 * Builds NHibernate QueryOver pieces that let reports select, join and filter agents by their
 * current group and by seven levels of group hierarchy. Column names arriving as strings are
 * mapped to property projections on aliases, and alias names are turned into left outer joins to
 * GroupManual. Projection and join helpers are linked only by the names of their local variables
 * (group, group1 through group7), because QueryOver takes the alias name from the variable
 * captured in the lambda. AddScopeFilter joins the current group, then narrows the query to chosen
 * group ids, to agents with no group, or both.
 */
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.ReportingEngine.Query;

namespace Miletia.ReportingEngine.Builders.Group
{
  /// <summary>
  /// Report builder whose root entity is AgentPoco; it only adds group columns and group joins on
  /// top of the base builder.
  /// </summary>
  public class QueryBuilderGroups : QueryBuilder<AgentPoco>
  {
    /// <summary>
    /// The query may be left null and is passed through unchanged with a third argument of 0.
    /// </summary>
    public QueryBuilderGroups(ISession session, ReportingQuery query = null) : base(session, query, 0)
    {
    }

    /// <summary>
    /// Returns the projection for a group-related column name, or null for any name not listed, so
    /// callers must handle a null projection. Names ending in ".Id" give the group's Id and the
    /// others give its Name, except CurrentGroup, which gives the Id.
    /// </summary>
    protected override IProjection GetProperty<T>(string projection)
    {
      IProjection result = null;
      switch (projection)
      {
        // CurrentGroup and CurrentGroupName read the alias joined by JoinGroup, so that join has
        // to be in the query before these projections are used.
        case "CurrentGroup":
          result = this.GetGroupProjection<T>();
          break;
        case "CurrentGroupName":
          result = this.GetGroupNameProjection<T>();
          break;
        // Each GroupLevelN pair reads alias groupN, which only JoinGroupLevelN creates, and both
        // must be used on the same query.
        case "GroupLevel1":
          result = this.GetGroupLevel1Projection<T>();
          break;
        case "GroupLevel1.Id":
          result = this.GetGroupLevel1IdProjection<T>();
          break;
        case "GroupLevel2":
          result = this.GetGroupLevel2Projection<T>();
          break;
        case "GroupLevel2.Id":
          result = this.GetGroupLevel2IdProjection<T>();
          break;
        case "GroupLevel3":
          result = this.GetGroupLevel3Projection<T>();
          break;
        case "GroupLevel3.Id":
          result = this.GetGroupLevel3IdProjection<T>();
          break;
        case "GroupLevel4":
          result = this.GetGroupLevel4Projection<T>();
          break;
        case "GroupLevel4.Id":
          result = this.GetGroupLevel4IdProjection<T>();
          break;
        case "GroupLevel5":
          result = this.GetGroupLevel5Projection<T>();
          break;
        case "GroupLevel5.Id":
          result = this.GetGroupLevel5IdProjection<T>();
          break;
        case "GroupLevel6":
          result = this.GetGroupLevel6Projection<T>();
          break;
        case "GroupLevel6.Id":
          result = this.GetGroupLevel6IdProjection<T>();
          break;
        case "GroupLevel7":
          result = this.GetGroupLevel7Projection<T>();
          break;
        case "GroupLevel7.Id":
          result = this.GetGroupLevel7IdProjection<T>();
          break;
      }
      return result;
    }

    /// <summary>
    /// Has no sub builders, so only the properties registered below add columns.
    /// </summary>
    protected override void InitializeSubBuilders()
    {
    }

    /// <summary>
    /// Registers the seven hierarchy levels as string columns, each with a resource-style label
    /// key; the key tail matches the alias name that GetProperty and AddJoinAlias accept.
    /// </summary>
    protected override void InitializeProperties()
    {
      // The expression points at rootPoco, so the property stands for the root agent's own
      // GroupLevel1 association.
      this.devicesListProperties.Add((Expression<Func<object>>) (() => (object) this.rootPoco.GroupLevel1), new Property(typeof (string), true, "QueryAgent_GroupLevel1"));
      this.devicesListProperties.Add((Expression<Func<object>>) (() => (object) this.rootPoco.GroupLevel2), new Property(typeof (string), true, "QueryAgent_GroupLevel2"));
      this.devicesListProperties.Add((Expression<Func<object>>) (() => (object) this.rootPoco.GroupLevel3), new Property(typeof (string), true, "QueryAgent_GroupLevel3"));
      this.devicesListProperties.Add((Expression<Func<object>>) (() => (object) this.rootPoco.GroupLevel4), new Property(typeof (string), true, "QueryAgent_GroupLevel4"));
      this.devicesListProperties.Add((Expression<Func<object>>) (() => (object) this.rootPoco.GroupLevel5), new Property(typeof (string), true, "QueryAgent_GroupLevel5"));
      this.devicesListProperties.Add((Expression<Func<object>>) (() => (object) this.rootPoco.GroupLevel6), new Property(typeof (string), true, "QueryAgent_GroupLevel6"));
      this.devicesListProperties.Add((Expression<Func<object>>) (() => (object) this.rootPoco.GroupLevel7), new Property(typeof (string), true, "QueryAgent_GroupLevel7"));
    }

    /// <summary>
    /// Scope filter over the agent's current group. Example: groups {3, 5} with hasUnassigned true
    /// gives "group.Id in (3, 5) or Group is null"; null groups with hasUnassigned false keeps only
    /// agents that have a group; null groups with hasUnassigned true adds no restriction.
    /// </summary>
    public void AddScopeFilter<T>(IQueryOver<T, T> query, ICollection<int> groups, bool hasUnassigned) where T : Miletia.Manager.Common.Domain.Common.Entity
    {
      // The group join is requested before any early return, so it is asked for even when no
      // restriction follows.
      this.JoinAlias<T>(query, "CurrentGroup", false);
      AgentPoco agent = null;
      // For AgentPoco the root's Group is used; for any other T the expression refers to an alias
      // named agent, which has to exist in that query already or NHibernate cannot resolve it.
      PropertyProjection groupRestriction = typeof (T) == typeof (AgentPoco) ? Projections.Property((Expression<Func<object>>) (() => (object) this.rootPoco.Group)) : Projections.Property((Expression<Func<object>>) (() => (object) agent.Group));
      // A null collection means no list of groups to match, as opposed to an empty list.
      if (groups == null)
      {
        if (hasUnassigned)
          return;
        // Without a list and without unassigned agents, every agent that has some group passes.
        query.UnderlyingCriteria.Add(Restrictions.IsNotNull(groupRestriction));
      }
      else
      {
        // Matches the joined group's Id, the same projection used for the CurrentGroup column.
        ParameterlessInExpression<int> inExpression = new ParameterlessInExpression<int>(this.GetGroupProjection<T>(), groups);
        if (!hasUnassigned)
        {
          query.UnderlyingCriteria.Add(inExpression);
        }
        else
        {
          // The null test is OR-ed with the id list, so agents without a group are added to the
          // listed groups instead of being filtered out.
          Junction disjunction = Restrictions.Disjunction();
          disjunction.Add(inExpression);
          disjunction.Add(Restrictions.IsNull(groupRestriction));
          query.UnderlyingCriteria.Add(disjunction);
        }
      }
    }

    /// <summary>
    /// The captured variable name "group" is the alias name, so renaming it would stop this
    /// projection matching the alias created in JoinGroup.
    /// </summary>
    private IProjection GetGroupProjection<T>()
    {
      GroupManual group = null;
      return Projections.Property<T>((Expression<Func<T, object>>) (x => (object) group.Id));
    }

    /// <summary>
    /// Uses the same "group" alias as GetGroupProjection, giving the current group's Name.
    /// </summary>
    private IProjection GetGroupNameProjection<T>()
    {
      GroupManual group = null;
      return Projections.Property<T>((Expression<Func<T, object>>) (x => group.Name));
    }

    /// <summary>
    /// Alias "group1" ties this Name projection to JoinGroupLevel1; the level 2 to 7 helpers below
    /// follow the same pattern with group2 to group7.
    /// </summary>
    private IProjection GetGroupLevel1Projection<T>()
    {
      GroupManual group1 = null;
      return Projections.Property<T>((Expression<Func<T, object>>) (x => group1.Name));
    }

    /// <summary>
    /// Id of the level 1 group, read through the same group1 alias as its Name projection.
    /// </summary>
    private IProjection GetGroupLevel1IdProjection<T>()
    {
      GroupManual group1 = null;
      return Projections.Property<T>((Expression<Func<T, object>>) (x => (object) group1.Id));
    }

    private IProjection GetGroupLevel2Projection<T>()
    {
      GroupManual group2 = null;
      return Projections.Property<T>((Expression<Func<T, object>>) (x => group2.Name));
    }

    private IProjection GetGroupLevel2IdProjection<T>()
    {
      GroupManual group2 = null;
      return Projections.Property<T>((Expression<Func<T, object>>) (x => (object) group2.Id));
    }

    private IProjection GetGroupLevel3Projection<T>()
    {
      GroupManual group3 = null;
      return Projections.Property<T>((Expression<Func<T, object>>) (x => group3.Name));
    }

    private IProjection GetGroupLevel3IdProjection<T>()
    {
      GroupManual group3 = null;
      return Projections.Property<T>((Expression<Func<T, object>>) (x => (object) group3.Id));
    }

    private IProjection GetGroupLevel4Projection<T>()
    {
      GroupManual group4 = null;
      return Projections.Property<T>((Expression<Func<T, object>>) (x => group4.Name));
    }

    private IProjection GetGroupLevel4IdProjection<T>()
    {
      GroupManual group4 = null;
      return Projections.Property<T>((Expression<Func<T, object>>) (x => (object) group4.Id));
    }

    private IProjection GetGroupLevel5Projection<T>()
    {
      GroupManual group5 = null;
      return Projections.Property<T>((Expression<Func<T, object>>) (x => group5.Name));
    }

    private IProjection GetGroupLevel5IdProjection<T>()
    {
      GroupManual group5 = null;
      return Projections.Property<T>((Expression<Func<T, object>>) (x => (object) group5.Id));
    }

    private IProjection GetGroupLevel6Projection<T>()
    {
      GroupManual group6 = null;
      return Projections.Property<T>((Expression<Func<T, object>>) (x => group6.Name));
    }

    private IProjection GetGroupLevel6IdProjection<T>()
    {
      GroupManual group6 = null;
      return Projections.Property<T>((Expression<Func<T, object>>) (x => (object) group6.Id));
    }

    private IProjection GetGroupLevel7Projection<T>()
    {
      GroupManual group7 = null;
      return Projections.Property<T>((Expression<Func<T, object>>) (x => group7.Name));
    }

    private IProjection GetGroupLevel7IdProjection<T>()
    {
      GroupManual group7 = null;
      return Projections.Property<T>((Expression<Func<T, object>>) (x => (object) group7.Id));
    }

    /// <summary>
    /// Turns an alias name into the matching left outer join. Unknown names add nothing, and the
    /// forceJoin argument has no effect here.
    /// </summary>
    protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin)
    {
      // The accepted names match those in GetProperty minus the ".Id" and Name variants, which
      // share their alias with the plain name.
      switch (alias)
      {
        case "CurrentGroup":
          this.JoinGroup<T>(query);
          break;
        case "GroupLevel1":
          this.JoinGroupLevel1<T>(query);
          break;
        case "GroupLevel2":
          this.JoinGroupLevel2<T>(query);
          break;
        case "GroupLevel3":
          this.JoinGroupLevel3<T>(query);
          break;
        case "GroupLevel4":
          this.JoinGroupLevel4<T>(query);
          break;
        case "GroupLevel5":
          this.JoinGroupLevel5<T>(query);
          break;
        case "GroupLevel6":
          this.JoinGroupLevel6<T>(query);
          break;
        case "GroupLevel7":
          this.JoinGroupLevel7<T>(query);
          break;
      }
    }

    /// <summary>
    /// Left outer join so agents without a current group stay in the results with null group
    /// columns, which the IsNull test in AddScopeFilter depends on.
    /// </summary>
    private void JoinGroup<T>(IQueryOver<T, T> query) where T : Miletia.Manager.Common.Domain.Common.Entity
    {
      AgentPoco agent = null;
      GroupManual group = null;
      // The alias variable "group" names the join alias; the branch picks the root agent's Group
      // or the Group of an alias named agent, as in AddScopeFilter.
      if (typeof (T) == typeof (AgentPoco))
        query.JoinAlias((Expression<Func<object>>) (() => (object) this.rootPoco.Group), (Expression<Func<object>>) (() => (object) group), JoinType.LeftOuterJoin);
      else
        query.JoinAlias((Expression<Func<object>>) (() => (object) agent.Group), (Expression<Func<object>>) (() => (object) group), JoinType.LeftOuterJoin);
    }

    /// <summary>
    /// Same join as JoinGroup but on the GroupLevel1 association under alias group1; agents with no
    /// level 1 group are kept with nulls.
    /// </summary>
    private void JoinGroupLevel1<T>(IQueryOver<T, T> query) where T : Miletia.Manager.Common.Domain.Common.Entity
    {
      AgentPoco agent = null;
      GroupManual group1 = null;
      if (typeof (T) == typeof (AgentPoco))
        query.JoinAlias((Expression<Func<object>>) (() => (object) this.rootPoco.GroupLevel1), (Expression<Func<object>>) (() => (object) group1), JoinType.LeftOuterJoin);
      else
        query.JoinAlias((Expression<Func<object>>) (() => (object) agent.GroupLevel1), (Expression<Func<object>>) (() => (object) group1), JoinType.LeftOuterJoin);
    }

    private void JoinGroupLevel2<T>(IQueryOver<T, T> query) where T : Miletia.Manager.Common.Domain.Common.Entity
    {
      AgentPoco agent = null;
      GroupManual group2 = null;
      if (typeof (T) == typeof (AgentPoco))
        query.JoinAlias((Expression<Func<object>>) (() => (object) this.rootPoco.GroupLevel2), (Expression<Func<object>>) (() => (object) group2), JoinType.LeftOuterJoin);
      else
        query.JoinAlias((Expression<Func<object>>) (() => (object) agent.GroupLevel2), (Expression<Func<object>>) (() => (object) group2), JoinType.LeftOuterJoin);
    }

    private void JoinGroupLevel3<T>(IQueryOver<T, T> query) where T : Miletia.Manager.Common.Domain.Common.Entity
    {
      AgentPoco agent = null;
      GroupManual group3 = null;
      if (typeof (T) == typeof (AgentPoco))
        query.JoinAlias((Expression<Func<object>>) (() => (object) this.rootPoco.GroupLevel3), (Expression<Func<object>>) (() => (object) group3), JoinType.LeftOuterJoin);
      else
        query.JoinAlias((Expression<Func<object>>) (() => (object) agent.GroupLevel3), (Expression<Func<object>>) (() => (object) group3), JoinType.LeftOuterJoin);
    }

    private void JoinGroupLevel4<T>(IQueryOver<T, T> query) where T : Miletia.Manager.Common.Domain.Common.Entity
    {
      AgentPoco agent = null;
      GroupManual group4 = null;
      if (typeof (T) == typeof (AgentPoco))
        query.JoinAlias((Expression<Func<object>>) (() => (object) this.rootPoco.GroupLevel4), (Expression<Func<object>>) (() => (object) group4), JoinType.LeftOuterJoin);
      else
        query.JoinAlias((Expression<Func<object>>) (() => (object) agent.GroupLevel4), (Expression<Func<object>>) (() => (object) group4), JoinType.LeftOuterJoin);
    }

    private void JoinGroupLevel5<T>(IQueryOver<T, T> query) where T : Miletia.Manager.Common.Domain.Common.Entity
    {
      AgentPoco agent = null;
      GroupManual group5 = null;
      if (typeof (T) == typeof (AgentPoco))
        query.JoinAlias((Expression<Func<object>>) (() => (object) this.rootPoco.GroupLevel5), (Expression<Func<object>>) (() => (object) group5), JoinType.LeftOuterJoin);
      else
        query.JoinAlias((Expression<Func<object>>) (() => (object) agent.GroupLevel5), (Expression<Func<object>>) (() => (object) group5), JoinType.LeftOuterJoin);
    }

    private void JoinGroupLevel6<T>(IQueryOver<T, T> query) where T : Miletia.Manager.Common.Domain.Common.Entity
    {
      AgentPoco agent = null;
      GroupManual group6 = null;
      if (typeof (T) == typeof (AgentPoco))
        query.JoinAlias((Expression<Func<object>>) (() => (object) this.rootPoco.GroupLevel6), (Expression<Func<object>>) (() => (object) group6), JoinType.LeftOuterJoin);
      else
        query.JoinAlias((Expression<Func<object>>) (() => (object) agent.GroupLevel6), (Expression<Func<object>>) (() => (object) group6), JoinType.LeftOuterJoin);
    }

    /// <summary>
    /// Deepest level handled; adding a level would need a new join, projections, a registered
    /// property and cases in both switches.
    /// </summary>
    private void JoinGroupLevel7<T>(IQueryOver<T, T> query) where T : Miletia.Manager.Common.Domain.Common.Entity
    {
      AgentPoco agent = null;
      GroupManual group7 = null;
      if (typeof (T) == typeof (AgentPoco))
        query.JoinAlias((Expression<Func<object>>) (() => (object) this.rootPoco.GroupLevel7), (Expression<Func<object>>) (() => (object) group7), JoinType.LeftOuterJoin);
      else
        query.JoinAlias((Expression<Func<object>>) (() => (object) agent.GroupLevel7), (Expression<Func<object>>) (() => (object) group7), JoinType.LeftOuterJoin);
    }
  }
}
