/*
 * Looks up plugin agent records by plugin name, alone or with a version, and lists the distinct
 * plugin names, all through the session field.
 */
namespace Miletia.Dao.Repository.Common
{
    using System.Collections.Generic;

    using Miletia.Manager.Common.Domain.Config;
    using Miletia.Dao.Utils;
    using NHibernate.Criterion;
    using Miletia.Common.Logging;

    public class DaoPluginAgent : DaoBase<PluginAgentPoco, int>
    {
        public DaoPluginAgent(DaoTransaction transaction)
            : base(transaction)
        {
        }

        public virtual PluginAgentPoco Get(string pluginName) 
        {
            // SingleOrDefault returns null when no row has this name and throws when several do,
            // e.g. when one plugin is stored in several versions; the overload below narrows the
            // match by version.
            return session.QueryOver<PluginAgentPoco>()
                .Where(x => x.PluginName == pluginName).SingleOrDefault();
        }

        public virtual IList<string> GetAllDistinctName()
        {
            // The DISTINCT projection runs in the database, so only names come back, not entities.
            return session.QueryOver<PluginAgentPoco>().Select(Projections.Distinct(Projections.Property<PluginAgentPoco>(x => x.PluginName))).List<string>();
        } 

        public virtual PluginAgentPoco Get(string pluginName, string version) 
        {
            return session.QueryOver<PluginAgentPoco>()
                .Where(x => x.PluginName == pluginName && x.Version == version).SingleOrDefault();
        }
    }
}
