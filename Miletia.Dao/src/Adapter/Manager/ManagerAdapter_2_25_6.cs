/*
 * Adds, at the 2.25.6 level, a LoadEntity overload that applies a service start-mode change to an
 * agent's stored service inventory. It finds the inventory service by technical name and rewrites
 * only that service's start mode.
 */
using Miletia.Common.Models.GeneralConfiguration.Miscellaneous;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion;
using System.Linq;
using Miletia.Common.Agent;
using Miletia.Common.Commands;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Common.Models.DeviceConfiguration;
using Miletia.Common.Models.GeneralConfiguration;
using Miletia.Common.Models.Inventory;
using Miletia.Common.Models.Monitor;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Inventory.Card;
using Miletia.Manager.Common.Domain.Inventory.Drive;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Manager.Common.Domain.RemoteServices;
using Miletia.Web.Api.Models;
using Miletia.Web.Server.Administration;

namespace Miletia.Dao.Adapter.Manager
{
    public class ManagerAdapter_2_25_6 : ManagerAdapter_2_24_0
    {
        #region Constructor

        public ManagerAdapter_2_25_6() : this((DaoTransaction)null) { }

        public ManagerAdapter_2_25_6(DaoTransaction transaction)
            : base(transaction)
        {
            // This level's MinVersion replaces the one set by the 2.24.0 constructor.
            MinVersion = new System.Version(2, 25, 6);
            Parser = new WrapParserV1(this);
        }
        #endregion

        /// <summary>
        /// Returns false and logs when either argument is null. Otherwise it returns true even when
        /// no service matches, and in that case nothing is changed.
        /// </summary>
        protected virtual bool LoadEntity(AgentPoco poco, ChangeServiceStartModeModel model)
        {
            if (poco == null)
            {
                _logger.Error("Unable to load ChangeServiceStartMode : poco is null");
                return false;
            }
            if (model == null)
            {
                _logger.Error("Unable to load ChangeServiceStartMode : model is null");
                return false;
            }

            // Matching uses exact, case-sensitive string equality with ServiceName, and only the
            // first match is updated. Any later duplicates keep their old start mode.
            ServicePoco servicePoco = poco.Inventory.Services.FirstOrDefault(x => x.TechnicalName == model.ServiceName);
            if (servicePoco != null)
            {
                // The start mode is stored as its ToString text through string interpolation.
                servicePoco.StartMode = $"{model.StartMode}";
            }

            return true;
        }
    }
}
