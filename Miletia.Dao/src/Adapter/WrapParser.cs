using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Miletia.Common.Agent;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Manager.Common.Inventory;
using Miletia.Manager.Common.Models;

namespace Miletia.Dao.Adapter
{
    [Obfuscation(Feature = "renaming", ApplyToMembers = true)]
    public abstract class WrapParser : IWrapParser
    {
        /// <summary>
        /// Logger
        /// </summary>
        protected readonly ILogger _logger;

        /// <summary>
        /// The manager adapter
        /// </summary>
        protected readonly IManagerAdapter managerAdapter;

        /// <summary>
        /// Initializes a new instance of the <see cref="WrapParser"/> class.
        /// </summary>
        /// <param name="managerAdapter">The manager adapter.</param>
        public WrapParser(IManagerAdapter managerAdapter)
        {
            _logger = Logger.GetLogger(this, ManagerAdapter.INVENTORY_LOGGER);
            this.managerAdapter = managerAdapter;
        }

        /// <summary>
        /// Parses the specified obj.
        /// </summary>
        /// <param name="agent">The agent.</param>
        /// <param name="obj">The obj.</param>
        public abstract bool Parse(AgentPoco agent, object obj);

        /// <summary>
        /// Updates the agent from model.
        /// </summary>
        /// <param name="agent">The agent.</param>
        /// <param name="model">The model.</param>
        /// <returns>
        /// True if update is OK. False otherwise
        /// </returns>
        public abstract bool UpdateAgentFromModel(AgentPoco agent, IModelCommand model);

        /// <summary>
        /// Parses the specified inventory.
        /// </summary>
        /// <param name="inventory">The inventory.</param>
        /// <param name="model">The model.</param>
        /// <exception cref="Miletia.Common.Utils.CustomException">No method found to parse inventory model: " + typeModel.Name</exception>
        protected bool Parse(InventoryPoco inventory, IModelCommand model)
        {
            if (inventory == null || model == null)
            {
                return false;
            }

            Type typeAdapter = GetType();
            Type typeInventory = inventory.GetType();
            Type typeModel = model.GetType();

            try
            {
                if (typeModel.IsGenericType)
                {
                    // A generic model is treated as a list and each item is parsed on its own; a
                    // cast that fails gives null and thus false.
                    return Parse(inventory, model as IEnumerable<IModelCommand>);
                }

                if (typeModel.BaseType != null && typeModel.BaseType.IsGenericType)
                {
                    return Parse(inventory, model as IEnumerable<IModelCommand>);
                }

                // Get method Parse(InventoryType, ModelType). The private protected method may be the default method
                // Example : 'Parse(Inventory, Baseboard)'
                IList<MethodInfo> methodList =
                    typeAdapter.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                        .Where(x => x.Name == "Parse")
                        .Where(x => x.GetParameters().Length == 2)
                        .Where(x => x.GetParameters()[0].ParameterType == typeInventory)
                        .Where(
                            x =>
                            {
                                // Handlers taking IModelCommand are excluded, otherwise the
                                // general dispatcher would match itself; a handler for the model's
                                // direct base type also matches.
                                var type = x.GetParameters()[1].ParameterType;
                                return
                                    type != typeof (IModelCommand) &&
                                    (type == typeModel || type == typeModel.BaseType);
                            }).ToList();

                // With several matches only the first returned by reflection is used, and that
                // order is not defined.
                if (methodList.Count > 1)
                {
                    _logger.Warn(string.Format("{0} methods found to parse inventory model: {1}", methodList.Count, typeModel.Name));
                }

                MethodInfo method = methodList.FirstOrDefault(x => x != null);

                // Check is a method exists to parse inventory model
                if (method == null)
                {
                    throw new CustomException("No method found to parse inventory model: " + typeModel.Name);
                }

                string methodFound = method.Name + "(" + typeInventory.Name + "," + method.GetParameters()[1].ParameterType.Name + ")";
                _logger.Debug("Method found to parse inventory model " + typeModel.Name + ": " + methodFound);

                // If the entity is not filled enough the method should return false to change the state of the entity
                object result = method.Invoke(this, new object[] { inventory, model });

                // A void handler counts as success; only an explicit false reports failure.
                if (result == null)
                {
                    _logger.Warn("The method " + methodFound + " should return boolean ! Do this for full functionalities !");
                }

                return (result == null || (bool)result);
            }
            catch (Exception exception)
            {
                _logger.Error("Unable to parse inventory model: " + typeModel.Name, exception);
                return false;
            }
        }

        /// <summary>
        /// Parses the specified inventory.
        /// </summary>
        /// <param name="inventory">The inventory.</param>
        /// <param name="modelList">The model list.</param>
        /// <returns>True if parsing is OK</returns>
        protected bool Parse(InventoryPoco inventory, IEnumerable<IModelCommand> modelList)
        {
            bool isOk = true;
            if (inventory != null && modelList != null)
            {
                foreach (var model in modelList)
                {
                    // Every item is parsed even after a failure; the result is true only if all
                    // items succeed and is true for an empty list.
                    isOk &= Parse(inventory, model);
                }
            }
            else
            {
                isOk = false;
            }

            return isOk;
        }
    }
}
