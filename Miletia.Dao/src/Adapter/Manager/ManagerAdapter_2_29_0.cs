/*
 * Adds the system-partition flag to partition mapping at the 2.29.0 level, on top of the fields
 * the 2.24.0 adapter adds. Both directions run the whole base chain first and add the flag only
 * when that chain succeeds, so the protection status and the indexes are copied before
 * SystemPartition.
 */
using NHibernate;
using NHibernate.Criterion;
using System.Collections.Generic;
using Miletia.Common.Agent;
using Miletia.Common.Commands;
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
    public class ManagerAdapter_2_29_0 : ManagerAdapter_2_25_6
    {
        #region Constructor

        public ManagerAdapter_2_29_0() : this((DaoTransaction)null) { }

        public ManagerAdapter_2_29_0(DaoTransaction transaction)
            : base(transaction)
        {
            // This level's MinVersion replaces the one set by the 2.25.6 constructor.
            MinVersion = new System.Version(2, 29, 0);
            Parser = new WrapParserV1(this);
        }
        #endregion

        #region Load / Extract Partition

        /// <summary>
        /// The null checks here match those in the base override, so a null input is logged at this
        /// level before the base is called. A base false returns false with SystemPartition
        /// untouched.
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
        /// Only a null poco is checked here. The model, possibly null, goes to the base extract,
        /// which runs before the flag is written.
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

            // The poco's value is nullable, and a stored null reaches the model as the value
            // type's default, for example false for a bool.
            model.SystemPartition = poco.SystemPartition.GetValueOrDefault();
            return true;
        }
        #endregion
    }
}
