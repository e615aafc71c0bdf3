/*
 * Rebuilds an agent's plugin list from the plugins reported in an inventory model. It reuses a
 * stored PluginAgentPoco when both name and version match, and creates a new one otherwise. The
 * descriptive fields of every listed plugin are then overwritten from the model.
 */
using System;
using System.Collections.Generic;
using Miletia.Common.Agent;
using Miletia.Common.Commands;
using Miletia.Common.Models;
using Miletia.Common.Models.DeviceSecurity;
using Miletia.Common.Models.Inventory;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Inventory;
using Miletia.Manager.Common.Models;

namespace Miletia.Dao.Adapter.Manager
{
	public class ManagerAdapter_2_7_0 : ManagerAdapter_2_4_0
	{
        public ManagerAdapter_2_7_0() : this(null)
        {
        }

        public ManagerAdapter_2_7_0(DaoTransaction transaction) : base(transaction)
        {
            MinVersion = new Version(2, 7, 0);

            Parser = new WrapParserV1(this);
        }

        #region Plugins

        /// <summary>
        /// Returns false without changes when agent, model or model.plugins is null. Otherwise it
        /// returns true. An empty plugins list leaves the agent with no plugins.
        /// </summary>
        protected bool LoadEntity(AgentPoco agent, PluginInformationsModel model)
        {
            bool isOk = false;

            if (!ReferenceEquals(agent, null) && !ReferenceEquals(model, null) && model.plugins is not null)
            {
                // Clearing first means the list ends up holding only the reported non-null
                // entries. Two identical reported entries add the same reused instance twice.
                agent.Plugins.Clear();
                // All stored plugin records are fetched once per call through the current
                // transaction, so each lookup in the loop is in memory.
                var pluginsConf = new List<PluginAgentPoco>(Factory.CreateDaoPluginAgent(Transaction).GetAll());
                foreach (PluginInventoryModel pluginModel in model.plugins)
                {
                    if (!ReferenceEquals(pluginModel, null))
                    {
                        // Both Version and PluginName must match. A known name with a different
                        // version yields a new PluginAgentPoco.
                        var newPlugin =
                            pluginsConf.Find(x => x.Version == pluginModel.Version && x.PluginName == pluginModel.PluginName) ??
                            new PluginAgentPoco(pluginModel.PluginName);

                        newPlugin.Version = pluginModel.Version;

                        // The descriptive fields are overwritten on reused records too, so stored
                        // values follow the latest report.
                        newPlugin.Title = pluginModel.Title;
                        newPlugin.Copyright = pluginModel.Copyright;
                        newPlugin.Publisher = pluginModel.Publisher;
                        newPlugin.Description = pluginModel.Description;

                        agent.Plugins.Add(newPlugin);
                    }
                }
                return true;
            }

            return isOk;
        }

        #endregion
    }
}
