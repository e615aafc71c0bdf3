/*
 * Plugin extension contract that supplies a manager adapter for a transaction and the root entity
 * type. It also runs request-driven queries that report errors through a by-reference list, and
 * updates the pulse of all agents.
 */
using System;
using Miletia.Common.Logging;
using Miletia.Dao.Adapter;

namespace Miletia.Dao.Repository
{
    public interface IPluginDao : Miletia.Manager.PluginsEngine.IManagerPluginExtension
    {
        IManagerAdapter GetManagerAdapter(DaoTransaction daoTransaction);

        Type GetRootEntityType();

        System.Collections.Generic.IList<object> QueryFromRequest(Miletia.Manager.Common.Domain.WebService.RequestPoco requestPoco, ref System.Collections.Generic.IList<string> errors, RequestLimit requestLimit);

        void UpdateAllAgentPulse(DaoTransaction daoTransaction);
    }
}
