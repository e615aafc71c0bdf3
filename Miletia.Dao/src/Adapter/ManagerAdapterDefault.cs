using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Inventory;
using System;

namespace Miletia.Dao.Adapter
{
    /// <summary>
    /// Default class to access Manager database
    /// </summary>
    public sealed class ManagerAdapterDefault : ManagerAdapter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ManagerAdapterDefault" /> class.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        public ManagerAdapterDefault(DaoTransaction transaction)
            : base(transaction)
        {
            // Version zero, so any agent version meets this adapter's minimum.
            MinVersion = new Version(0, 0, 0);
            Parser = new WrapParserDefault();
        }

        /// <summary>
        /// Load inventory
        /// </summary>
        /// <param name="agent">Agent</param>
        /// <param name="inventory">Inventory</param>
        /// <exception cref="System.NotImplementedException"></exception>
        public override bool LoadInventory(AgentPoco agent, InventoryPoco inventory)
        {
            // This adapter cannot load inventories; calling it always throws.
            throw new System.NotImplementedException();
        }
    }
}
