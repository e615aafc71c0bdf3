/*
 * Maps memory modules and video cards at the 2.29.9 level, adding manufacturer and description to
 * what the base overloads copy. For memory, the model's Product and Description are folded into
 * the poco's Model and Description on load and unfolded on extract. When both Product and
 * Description are non-blank, a load followed by an extract gives back the same values. Both pairs
 * run the base overload first and stop with false when it fails.
 */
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
    public class ManagerAdapter_2_29_9 : ManagerAdapter_2_29_0
    {
        #region Constructor

        public ManagerAdapter_2_29_9() : this((DaoTransaction)null) { }

        public ManagerAdapter_2_29_9(DaoTransaction transaction)
            : base(transaction)
        {
            // This level's MinVersion replaces the one set by the 2.29.0 constructor.
            MinVersion = new System.Version(2, 29, 9);
            Parser = new WrapParserV1(this);
        }

        #endregion

        #region Load / Extract Memory

        /// <summary>
        /// Manufacturer, Model and Description are set only after the null checks and the base
        /// memory mapping have succeeded.
        /// </summary>
        protected virtual bool LoadEntity(CardMemoryPoco poco, MemoryModel model)
        {
            if (poco == null)
            {
                _logger.Error("Unable to load memory : poco is null");
                return false;
            }
            if (model == null)
            {
                _logger.Error("Unable to load memory : model is null");
                return false;
            }
            if (!base.LoadEntity(poco, model))
            {
                return false;
            }

            poco.Manufacturer = model.Manufacturer;
            // A blank Product moves Description into Model and clears Description. For example,
            // Product "" with Description "DDR4 DIMM" stores Model "DDR4 DIMM" and Description
            // null. Otherwise Product goes to Model and Description is kept.
            if (string.IsNullOrWhiteSpace(model.Product))
            {
                poco.Model = model.Description;
                poco.Description = null;
            }
            else
            {
                poco.Model = model.Product;
                poco.Description = model.Description;
            }

            return true;
        }

        /// <summary>
        /// Only the poco is null-checked; the model's state after the base extract is what gets
        /// filled.
        /// </summary>
        protected virtual bool ExtractModel(CardMemoryPoco poco, ref MemoryModel model)
        {
            if (poco == null)
            {
                _logger.Error("Unable to load memory : poco is null");
                return false;
            }

            if (!base.ExtractModel(poco, ref model))
            {
                return false;
            }

            model.Manufacturer = poco.Manufacturer;
            // Reverses the load rule: a blank stored Description means Model holds what was sent
            // as Description. The trace above therefore extracts Product null and Description
            // "DDR4 DIMM".
            if (string.IsNullOrWhiteSpace(poco.Description))
            {
                model.Product = null;
                model.Description = poco.Model;
            }
            else
            {
                model.Product = poco.Model;
                model.Description = poco.Description;
            }

            return true;
        }
        #endregion

        #region Load / Extract VideoCard

        /// <summary>
        /// Copies only manufacturer and description, after the base video card mapping succeeds.
        /// </summary>
        protected virtual bool LoadEntity(CardVideoPoco poco, VideoCardModel model)
        {
            if (poco == null)
            {
                _logger.Error("Unable to load video card : poco is null");
                return false;
            }
            if (model == null)
            {
                _logger.Error("Unable to load video card : model is null");
                return false;
            }
            if (!base.LoadEntity(poco, model))
            {
                return false;
            }

            poco.Manufacturer = model.Manufacturer;
            poco.Description = model.Description;

            return true;
        }

        /// <summary>
        /// Mirrors the load direction and writes the same two fields back onto the model after the
        /// base extract.
        /// </summary>
        protected virtual bool ExtractModel(CardVideoPoco poco, ref VideoCardModel model)
        {
            if (poco == null)
            {
                _logger.Error("Unable to load video card : poco is null");
                return false;
            }

            if (!base.ExtractModel(poco, ref model))
            {
                return false;
            }

            model.Manufacturer = poco.Manufacturer;
            model.Description = poco.Description;

            return true;
        }
        #endregion
    }
}
