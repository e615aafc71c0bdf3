/*
 * Returns every recurrent task whose Configuration is the given configuration entity, matched on
 * its key, with no filter on the task's own state.
 */
using System.Collections.Generic;
using System.Linq;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Dao.Repository.Tasks
{
    public class DaoTaskRecurrent : DaoBase<TaskRecurrentPoco, int>
    {
        public DaoTaskRecurrent(DaoTransaction transaction)
            : base(transaction)
        {
        }

        public IList<TaskRecurrentPoco> GetAllActiveFromConfiguration(ConfigurationTaskRecurrent configurationTaskRecurrent)
        {
            return session.QueryOver<TaskRecurrentPoco>()
                          .Where(t => t.Configuration == configurationTaskRecurrent)
                          .List();
        }
    }
}
