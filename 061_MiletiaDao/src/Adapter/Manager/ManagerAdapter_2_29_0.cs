using NHibernate;
using NHibernate.Criterion;
using System.Collections.Generic;
using Miletia.Common.Activation;
using Miletia.Common.Agent;
using Miletia.Common.Commands;
using Miletia.Common.Commands.General.Plugins;
using Miletia.Common.Commands.General.Services;
using Miletia.Common.Commands.Helper;
using Miletia.Common.Models.AgentManagement;
using Miletia.Common.Models.Common;
using Miletia.Common.Models.DeviceConfiguration;
using Miletia.Common.Models.GeneralConfiguration;
using Miletia.Common.Models.GeneralConfiguration.Enterprise;
using Miletia.Common.Models.GeneralConfiguration.FileTransfer;
using Miletia.Common.Models.GeneralConfiguration.GoldenImage;
using Miletia.Common.Models.GeneralConfiguration.Miscellaneous;
using Miletia.Common.Models.GeneralConfiguration.NetworkConfiguration;
using Miletia.Common.Models.GeneralConfiguration.WindowsDefender;
using Miletia.Common.Models.Inventory;
using Miletia.Common.Models.Inventory.Group;
using Miletia.Common.Models.Inventory.PartitionGroup;
using Miletia.Common.Models.Inventory.Processor;
using Miletia.Common.Models.Inventory.Profile;
using Miletia.Common.Models.Inventory.Role;
using Miletia.Common.Models.Inventory.SystemSecurity.BitLocker;
using Miletia.Common.Models.Monitor;
using Miletia.Common.Models.Security;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.Alert;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Inventory.Card;
using Miletia.Manager.Common.Domain.Inventory.Drive;
using Miletia.Manager.Common.Domain.Inventory.EndUser;
using Miletia.Manager.Common.Domain.Inventory.Network;
using Miletia.Manager.Common.Domain.Inventory.Processor;
using Miletia.Manager.Common.Domain.Inventory.Profile;
using Miletia.Manager.Common.Domain.Inventory.Role;
using Miletia.Manager.Common.Domain.Inventory.Software;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Manager.Common.Domain.Inventory.SystemSecurity.BitLocker;
using Miletia.Manager.Common.Domain.Inventory.SystemSecurity.Firewall;
using Miletia.Manager.Common.Domain.Inventory.SystemSecurity.WindowsDefender;
using Miletia.Manager.Common.Domain.RemoteServices;
using Miletia.Manager.Common.Domain.Security;
using Miletia.Manager.Common.Domain.Security.Remoting;
using Miletia.Manager.Common.Domain.Security.Scripting;
using Miletia.Web.Api.Models;
using Miletia.Web.Parsing;
using Miletia.Web.Server.Administration;
using Miletia.Web.Server.Administration.Helper;
using Miletia.Web.Server.Administration.Wrap.V1;
using static Miletia.Manager.Common.CheckHelper;
using static Miletia.Web.Server.Administration.CheckHelper;

namespace Miletia.Dao.Adapter.Manager
{
    /// <summary>
    /// Adapter for agents at version 2.29.0 or later. It adds the system-partition flag to
    /// partitions.
    /// </summary>
    public class ManagerAdapter_2_29_0 : ManagerAdapter_2_25_6
    {
        #region Constructor

        public ManagerAdapter_2_29_0() : this((DaoTransaction)null) { }

        public ManagerAdapter_2_29_0(DaoTransaction transaction)
            : base(transaction)
        {
            MinVersion = new System.Version(2, 29, 0);
            Parser = new WrapParserV1(this);
        }
        #endregion

        #region Load / Extract Partition

        /// <summary>
        /// Runs the 2.24.0 partition copy (protection status and indexes) before adding the flag.
        /// If that copy fails, the flag is not stored.
        /// </summary>
        protected override bool LoadEntity(DrivePartitionPoco poco, PartitionModel model)
        {
            if (poco == null)
            {
                _logger.Error("Unable to load Partition : poco is null");
                return false;
            }
            if (model == null)
            {
                _logger.Error("Unable to load Partition : model is null");
                return false;
            }
            if (!base.LoadEntity(poco, model))
            {
                return false;
            }

            poco.SystemPartition = model.SystemPartition;
            return true;
        }

        /// <summary>
        /// The stored flag may be null, for records saved before it existed.
        /// </summary>
        protected override bool ExtractModel(DrivePartitionPoco poco, ref PartitionModel model)
        {
            if (poco == null)
            {
                _logger.Error("Unable to load Partition : poco is null");
                return false;
            }

            if (!base.ExtractModel(poco, ref model))
            {
                return false;
            }

            // A null stored flag is reported as false.
            model.SystemPartition = poco.SystemPartition.GetValueOrDefault();
            return true;
        }
        #endregion
    }
}
