using System;
using System.Collections.Generic;
using Miletia.Common.Models;
using Miletia.Manager.Common.Domain;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Inventory;

namespace Miletia.Dao.Adapter
{
    /// <summary>
    /// Interface with POCO --> MODEl methods (parsing, load, extract).
    /// </summary>
    public interface IManagerAdapter
    {
        /// <summary>
        /// Minimum version supporting this adapter
        /// </summary>
        Version MinVersion { get; }

        /// <summary>
        /// Parser
        /// </summary>
        IWrapParser Parser { get; }

        //-------------------------- Load -----------------------------

        /// <summary>
        /// Load a model into this database for specified POCO instance
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="poco"></param>
        /// <param name="dto"></param>
        /// <returns></returns>
        bool Load<T>(Entity poco, T dto) where T : class;

        //-------------------------- Extract --------------------------

        /// <summary>
        /// Extract specified POCO instance to a model instance
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="U"></typeparam>
        /// <param name="poco"></param>
        /// <returns></returns>
        T Extract<U, T>(U poco) where U : IEntity where T : class, IModelCommand;

        /// <summary>
        /// Extract specified POCO instance to a model instance
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="poco"></param>
        /// <returns></returns>
        T Extract<T>(IEntity poco) where T : class;

        /// <summary>
        /// Converts a list of records into a model list; the element types are constrained the same
        /// way as in Extract&lt;U, T&gt;.
        /// </summary>
        IModelList<T> ExtractList<U, T>(IList<U> poco)
            where U : IEntity
            where T : IModelCommand;

        /// <summary>
        /// Extract a POCO instance to a wrapper instance (manager to agent communication)
        /// </summary>
        /// <param name="poco"></param>
        /// <returns></returns>
        object Extract(IEntity poco);

        /// <summary>
        /// Builds lightweight summaries of agents for listings.
        /// </summary>
        IList<AgentInfoLight> Extract(IList<AgentPoco> agentPoco);

        AgentInfoLight Extract(AgentPoco poco);

        //-------------------------- Specific methods -----------------

        bool LoadInventory(AgentPoco agent, InventoryPoco inventory);
    }
}
