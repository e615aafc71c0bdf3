/*
 * Extends timezone loading and extraction with the current time zone display name. Both overrides
 * run the base version first and return false if it fails. The display string is then written to,
 * or read from, the agent entity only when the agent is Windows.
 */
using System;
using Miletia.Common.Models.DeviceConfiguration;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Dao.Adapter.Manager
{
    /// <summary>
    /// Ajouter le support de l'extraction du timezone sous Windows.
    /// </summary>
    public class ManagerAdapter_2_31_6 : ManagerAdapter_2_31_3
    {
        #region Constructors

        public ManagerAdapter_2_31_6()
            : this(null)
        {
        }

        public ManagerAdapter_2_31_6(DaoTransaction transaction)
            : base(transaction)
        {
            MinVersion = new Version(2, 31, 6);
            Parser = new WrapParserV1(this);
        }

        #endregion Constructors

        #region Load Methods (model to entity) filtering by Platform

        /// <summary>
        /// Load timezone settings for ConfigurationTimeZoneModel -> AgentPoco.
        /// </summary>
        protected virtual bool LoadEntity(AgentPoco poco, ConfigurationTimeZoneModel model)
        {
            if (poco == null)
            {
                _logger.Error("Unable to load timezone: poco is null");
                return false;
            }

            if (model == null)
            {
                _logger.Error("Unable to load timezone: model is null");
                return false;
            }

            // The base load runs first; if it fails, the Windows display value is never applied.
            if (!base.LoadEntity(poco, model))
                return false;

            var currentTimeZone = model.CurrentTimeZone;
            // Returning false here comes after the base load has already changed the entity, so
            // false does not mean the entity is unchanged.
            if (currentTimeZone == null)
                return false;

            //We can set timezone for Windows only !
            // ReSharper disable once InvertIf
            if (poco.IsWindows)
            {
                // A blank display keeps the entity's stored time zone rather than clearing it.
                if (!string.IsNullOrWhiteSpace(currentTimeZone.Display))
                    poco.CurrentTimeZone = currentTimeZone.Display;
            }

            return true;
        }

        #endregion Load Methods (model to entity) filtering by Platform

        #region Extract Methods (entity to model) filtering by Platform

        /// <summary>
        /// Extract timezone settings for AgentPoco -> ConfigurationTimeZoneModel.
        /// </summary>
        protected virtual bool ExtractModel(AgentPoco poco, ref ConfigurationTimeZoneModel model)
        {
            // A null agent is logged; a null model is passed on to the base extract by ref.
            if (poco == null)
            {
                _logger.Error("Unable to load timezone: poco is null");
                return false;
            }

            // The null check on CurrentTimeZone guards the dereference in the Windows step below.
            if (!base.ExtractModel(poco, ref model) || model.CurrentTimeZone == null)
                return false;

            //We can refresh timezone for Windows only !
            // ReSharper disable once InvertIf
            if (poco.IsWindows)
            {
                // Unlike load, extract copies the entity value even when it is null or blank,
                // replacing whatever display the base extract set.
                model.CurrentTimeZone.Display = poco.CurrentTimeZone;
            }

            return true;
        }

        #endregion Extract Methods (entity to model) filtering by Platform
    }
}
