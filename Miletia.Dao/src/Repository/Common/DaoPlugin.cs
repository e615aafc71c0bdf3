/*
 * Looks up PluginPoco rows through the transaction's session, either as single plugins by name, by
 * name plus version or by identifier, or as lists filtered by the Installed and Enabled flags. The
 * single lookups write a debug line with their key after the query and return null when no row
 * matches. GetAllWithSort returns the installed-and-enabled list with an optional order.
 */
namespace Miletia.Dao.Repository.Common
{
    using System.Collections.Generic;
    using System.Linq;

    using Miletia.Manager.Common.Domain.Config;
    using Miletia.Dao.Utils;
    using NHibernate.Criterion;
    using Miletia.Common.Logging;
    using Miletia.Manager.Common.Domain.Common;

    public class DaoPlugin : DaoBase<PluginPoco, int>
    {
        public DaoPlugin(DaoTransaction transaction)
            : base(transaction)
        {
        }

        public virtual PluginPoco Get(string name)
        {
            // SingleOrDefault returns null when nothing matches and throws if the name is not
            // unique.
            PluginPoco pluginPoco = session.QueryOver<PluginPoco>()
                 .Where(x => x.PluginName == name)
                 .SingleOrDefault();
      
            Logger.GetLogger(this).Debug("Gets plugin from name (" + name + ")");
            return pluginPoco;
        }

        public virtual PluginPoco Get(string pluginName, string pluginVersion)
        {
            PluginPoco pluginPoco = null;
            // Both name and version must match exactly; no match gives null, and a repeated pair
            // makes SingleOrDefault throw.
            pluginPoco = session.QueryOver<PluginPoco>()
                 .Where(x => x.PluginName == pluginName && x.Version == pluginVersion)
                 .SingleOrDefault();
         

            Logger.GetLogger(this).Debug("Gets plugin from name (" + pluginName + ") and version (" + pluginVersion + ")");
            return pluginPoco;       
        }


        public virtual PluginPoco Get(System.Guid guid)
        {
            // Returns null when no plugin carries the identifier.
            PluginPoco pluginPoco = session.QueryOver<PluginPoco>()
              .Where(x => x.PluginIdentifier == guid)
              .SingleOrDefault();
           
            Logger.GetLogger(this).Debug("Gets plugin from guid (" + guid + ")");
            return pluginPoco;
        }

        public virtual IList<PluginPoco> GetAllInstalled()
        {
            return session.QueryOver<PluginPoco>()
                .Where(x => x.Installed)
                .List();
        }

        /// <summary>
        /// A plugin counts as enabled only when it is also installed.
        /// </summary>
        public virtual IList<PluginPoco> GetAllEnabled()
        {
            return session.QueryOver<PluginPoco>()
                .Where(x => x.Installed && x.Enabled)
                .List();
        }
        public virtual IList<PluginPoco> GetAllDisabled()
        {
            // Unlike GetAllEnabled, this does not check Installed, so a plugin flagged not enabled
            // is listed whether or not it is installed.
            return session.QueryOver<PluginPoco>()
                .Where(x => !x.Enabled)
                .List();
        }

        public IList<PluginPoco> GetAllWithSort(string sidx, string sord)
        {
            IList<PluginPoco> result = new List<PluginPoco>();
            // This is the same set as GetAllEnabled; without sidx, no order is added and rows come
            // in whatever order the database returns them.
            var query = session.QueryOver<PluginPoco>()
                .Where(x => x.Installed && x.Enabled);
                
            if (!string.IsNullOrEmpty(sidx))
            {
                // Sorts ascending unless sord is exactly "asc"-free text such as "desc"; an empty
                // sord also means ascending.
                bool asc = string.IsNullOrEmpty(sord) || sord == "asc";

                // sidx is used as a property name, so it must name a PluginPoco property.
                query.OrderBy<PluginPoco, PluginPoco>(sidx, asc);
            }

            // The list is taken before Clean is called on the query.
            result = query.List();
            query.Clean();
            return result;
        }

    }

}
