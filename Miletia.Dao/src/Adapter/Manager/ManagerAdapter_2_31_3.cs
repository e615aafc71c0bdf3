/*
 * Stores an agent's administrator users as DeviceAdministratorPoco rows. LoadEntity first clears
 * the agent's existing administrators through a DaoInventoryMulti that receives this adapter's
 * transaction. It then saves one new entity for each non-null entry in the model.
 */
using System;
using Miletia.Common.Logging;
using Miletia.Common.Models.DeviceSecurity;
using Miletia.Dao.Repository;
using Miletia.Dao.Repository.Inventory;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.Inventory;

namespace Miletia.Dao.Adapter.Manager
{
    /// <summary>
    /// Ajouter une collection de d'administrateurs à l'inventaire.
    /// </summary>
    public class ManagerAdapter_2_31_3 : ManagerAdapter_2_30_8
    {
        #region Constructors

        public ManagerAdapter_2_31_3()
            : this(null)
        {
        }

        public ManagerAdapter_2_31_3(DaoTransaction transaction)
            : base(transaction)
        {
            MinVersion = new Version(2, 31, 3);
            Parser = new WrapParserV1(this);
        }

        #endregion Constructors

        protected void ClearAdministratorsForAgent(AgentPoco poco)
        {
            if (poco == null)
            {
                _logger.Error("Unable to clean Administrators users : poco is null");
                return;
            }

            // The inventory DAO is created with this adapter's Transaction, the same one used by
            // the saves that follow.
            var factoryRepository = new DaoFactory();
            var daoInv = factoryRepository.Create<DaoInventoryMulti>(Transaction);

            daoInv.ClearAdministratorsForAgent(poco.Id);
        }

        protected bool LoadEntity(AgentPoco poco, AdministratorUsersModel model)
        {
            if (poco == null)
            {
                _logger.Error("Unable to load Administrators users : poco is null");
                return false;
            }

            if (model == null)
            {
                _logger.Error("Unable to load Administrators users : model is null");
                return false;
            }

            // Clearing before the loop replaces the stored list instead of merging into it, so an
            // empty model leaves the agent with no administrators.
            ClearAdministratorsForAgent(poco);

            foreach (AdministratorUserModel admin in model)
            {
                if (admin != null)
                {
                    // Session.Load references the AgentGroupViewPoco by the agent's id, without
                    // necessarily querying it, so every saved row points to this agent.
                    var deviceAdmin = new DeviceAdministratorPoco
                        {
                            Name = admin.Name,
                            FullName = admin.FullName,
                            Membership = admin.Membership,
                            Status = admin.Status,
                            Description = admin.Description,
                            AgentGroupView = Transaction.Session.Load<AgentGroupViewPoco>(poco.Id)
                        };

                    // LastLogin is set only when the model has a value; otherwise the entity keeps
                    // its default.
                    if (admin.LastLogin.HasValue)
                        deviceAdmin.LastLogin = admin.LastLogin.Value;

                    DaoUtils.Save(Transaction, deviceAdmin);
                }
            }

            return true;
        }
    }
}
