/*
 * Returns every plugin configuration row stored under a given plugin name, read through the
 * session field.
 */
namespace Miletia.Dao.Repository.Common
{
    using System.Collections.Generic;
    using System.Linq;

    using Miletia.Manager.Common.Domain.Config;
    using Miletia.Dao.Utils;
    using NHibernate.Criterion;
    using Miletia.Common.Logging;

    public class DaoPluginConfig : DaoBase<PluginConfigPoco, int>
    {
        public DaoPluginConfig(DaoTransaction transaction)
            : base(transaction)
        {
        }

        public virtual IList<PluginConfigPoco> Get(string name)
        {
            // Yields an empty list, not null, when nothing matches; the debug line is written only
            // once the query has returned.
            var pluginPocoList = session.QueryOver<PluginConfigPoco>()
                 .Where(x => x.PluginName == name)
                 .List();

            Logger.GetLogger(this).Debug("Gets plugin from name (" + name + ")");

            return pluginPocoList;
        }
        
    }
}
