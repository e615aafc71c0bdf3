/*
 * Extends the adapter chain at the 2.24.0 level with extra partition, disk, VNC and agent fields.
 * The partition, disk and VNC overrides call the base mapping first and add their own fields only
 * when it succeeds, so a false from the base stops the copy and is passed on. The agent overrides
 * instead copy the features list whatever the base returned and hand back the base result.
 */
using Miletia.Common.Models.GeneralConfiguration.Miscellaneous;
using NHibernate;
using NHibernate.Criterion;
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
    public class ManagerAdapter_2_24_0 : ManagerAdapter_2_17_11
    {
        #region Constructor

        public ManagerAdapter_2_24_0() : this((DaoTransaction)null) { }

        public ManagerAdapter_2_24_0(DaoTransaction transaction)
            : base(transaction)
        {
            // MinVersion and Parser are replaced again after the base constructor, so this level's
            // values win unless a subclass overwrites them.
            MinVersion = new System.Version(2, 24, 0);
            Parser = new WrapParserV1(this);
        }
        #endregion

        #region Load / Extract Partition

        /// <summary>
        /// After the base partition mapping succeeds, adds the protection status and the disk and
        /// partition indexes. A base false leaves these three fields untouched.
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

            poco.ProtectionStatus = model.ProtectionStatus;
            poco.DiskIndex = model.DiskIndex;
            poco.Index = model.Index;
            return true;
        }

        /// <summary>
        /// The model is handed to the base extract as it is, and its fields are written right
        /// after. A true from the base therefore has to come with a non-null model.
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

            model.ProtectionStatus = poco.ProtectionStatus;
            model.DiskIndex = poco.DiskIndex;
            model.Index = poco.Index;
            return true;
        }
        #endregion

        #region Load / Extract VNC

        /// <summary>
        /// When the agent reports the service as embedded, the install retry counter is reset to 0.
        /// A non-embedded report leaves InstallTry as it was.
        /// </summary>
        protected override bool LoadEntity(VncPoco poco, VncInfo model)
        {
            if (poco == null)
            {
                _logger.Error("Unable to load VNC : poco is null");
                return false;
            }
            if (model == null)
            {
                _logger.Error("Unable to load VNC : model is null");
                return false;
            }
            if (!base.LoadEntity(poco, model))
            {
                return false;
            }

            poco.ServiceEmbedded = model.ServiceEmbedded;
            if (poco.ServiceEmbedded)
            {
                poco.InstallTry = 0;
            }
            return true;
        }
        #endregion

        #region Load / Extract Disk

        /// <summary>
        /// Adds the disk index and interface type once the base disk mapping has succeeded.
        /// </summary>
        protected override bool LoadEntity(DriveDiskPoco poco, DiskDriveModel model)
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

            poco.Index = model.Index;
            poco.InterfaceType = model.InterfaceType;
            return true;
        }

        protected override bool ExtractModel(DriveDiskPoco poco, ref DiskDriveModel model)
        {
            if (poco == null)
            {
                _logger.Error("Unable to load DiskDrive : poco is null");
                return false;
            }

            if (!base.ExtractModel(poco, ref model))
            {
                return false;
            }

            model.Index = poco.Index;
            model.InterfaceType = poco.InterfaceType;
            return true;
        }
        #endregion

        #region Load / Extract Agent

        /// <summary>
        /// The features list is copied whatever the base result, and the method returns the base
        /// result unchanged.
        /// </summary>
        protected override bool LoadEntity(AgentPoco poco, AgentInfo model)
        {
            bool res = base.LoadEntity(poco, model);
            poco.AvailableFeatures = model.Features;
            return res;
        }

        /// <summary>
        /// The extract direction works the same way: the base result is returned as is, and
        /// Features is overwritten from the poco.
        /// </summary>
        protected override bool ExtractModel(AgentPoco poco, ref AgentInfo model)
        {
            bool res = base.ExtractModel(poco, ref model);
            model.Features = poco.AvailableFeatures;
            return res;
        }
        #endregion
    }
}
