/*
 * Reads online/offline rules, which are keyed by group id. GetAll limits rules to the user's group
 * scope unless the user has global rights, and GetRulesByAgent looks up one rule per group the
 * agent belongs to.
 */
using System.Collections.Generic;
using System.Linq;
using NHibernate.Criterion;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Utils;

namespace Miletia.Dao.Repository.Monitoring
{
  public class DaoOnlineOfflineRule : DaoBase<OnlineOfflineRulePoco, int>
  {
    public DaoOnlineOfflineRule(DaoTransaction transaction) : base(transaction) { }

    public virtual IList<OnlineOfflineRulePoco> GetAllEnabled()
    {
      return  session.QueryOver<OnlineOfflineRulePoco>()
        .Where(r=>r.Enabled)
        .List();
    }


    public virtual IList<OnlineOfflineRulePoco> GetAll(UserPoco user)
    {
      OnlineOfflineRulePoco entity = null;

      var c = QueryUtils.CreateQuery(() => entity);

      // only if user not super admin
      if (!ManagerCommon.IsSuperAdmin(user) && !ManagerCommon.hasAllGroupRights(user))
      {
        var scope = user.GetScope();

        // add parameter for sql generation
        c.Add(QueryUtils.In(Projections.Property(() => entity.GroupId), scope));
       }

      return QueryUtils.List<OnlineOfflineRulePoco>(c, () => entity, session);
    }

    public virtual OnlineOfflineRulePoco GetByGroupId(int groupId)
    {
      // NHibernate's SingleOrDefault returns null when no rule matches and throws when several
      // share the group id.
      return session.QueryOver<OnlineOfflineRulePoco>()
        .Where(t => t.GroupId == groupId).SingleOrDefault();
    }

    public virtual List<OnlineOfflineRulePoco> GetRulesByAgent(AgentPoco agent)
		{
				var subGroup = new List<GroupManual>()
				{
					agent.GroupLevel1,
					agent.GroupLevel2,
					agent.GroupLevel3,
					agent.GroupLevel4,
					agent.GroupLevel5,
					agent.GroupLevel6,
					agent.GroupLevel7
				}.Where(g => g != null);

				var groupIds = subGroup.Select(g => g.Id).ToList();

				// Adds -1 to the agent's group ids, so a rule stored under group id -1 is returned
				// too.
				groupIds.Add(-1);

				// One query per id; ids without a rule are dropped from the result.
				return groupIds.Select(GetByGroupId).Where(rule => rule != null).ToList();
		}
  }
}
