/*
 * Maps point-of-service device data between the stored DevicePointOfServicePoco and two model
 * shapes. The two ExtractModel overloads read the poco into a PosPeripheral or a
 * PointOfServiceModel, and LoadEntity writes a PointOfServiceModel back into the poco. Each method
 * returns false when an input it needs is null and true otherwise. The ExtractModel overloads
 * create the result when the caller passes null, so callers must read the ref argument after the
 * call. The constructor stamps version 2.10.0 and installs a parser bound to this adapter.
 */
using System;
using Miletia.Common.Models;
using Miletia.Common.Models.Inventory;
using Miletia.Manager.Common.Domain.Inventory.Device;

namespace Miletia.Dao.Adapter.Manager
{
	public class ManagerAdapter_2_10_0 : ManagerAdapter_2_9_0
    {
        /// <summary>
        /// Chains to the transaction constructor with null, so MinVersion and Parser are set the
        /// same way on both paths.
        /// </summary>
        public ManagerAdapter_2_10_0() : this(null)
        {
        }

        public ManagerAdapter_2_10_0(DaoTransaction transaction) : base(transaction)
        {
            // The base constructor body runs first, so this assignment replaces the version it
            // set.
            MinVersion = new Version(2, 10, 0);

            // Replaces the parser built by the base constructor with one constructed around this
            // instance.
            Parser = new WrapParserV1(this);
        }

        #region POS

        /// <summary>
        /// Returns false and leaves result untouched when poco is null. Only the five device fields
        /// are copied here; the rest is left to ExtractHardware.
        /// </summary>
        protected virtual bool ExtractModel(DevicePointOfServicePoco poco, ref Miletia.Manager.Common.Inventory.PosPeripheral result)
        {
            bool isOk = true;

            if (poco is null)
            {
                isOk = false;
            }
            else
            {
                if (result is null)
                {
                    // Creating the instance here lets a caller pass null and receive the filled
                    // object through ref.
                    result = new Miletia.Manager.Common.Inventory.PosPeripheral();
                }

                result.DeviceCategory = poco.DeviceCategory;
                result.FirmwareRevision = poco.FirmwareRevision;
                result.InstallationDate = poco.InstallationDate;
                result.Interface = poco.Interface;
                result.LastConnectionDate = poco.LastConnectionDate;

                // Runs after the device fields, on the same result instance, which is never null
                // at this point.
                ExtractHardware(poco, result);
            }

            return isOk;
        }

        /// <summary>
        /// Writes into an existing poco and never creates one. The manufacturer, model and serial
        /// fields change names on the way: ManufacturerName, ModelName and SerialNumber feed
        /// Manufacturer, Model and Serial.
        /// </summary>
        protected virtual bool LoadEntity(DevicePointOfServicePoco poco, PointOfServiceModel posDto)
        {
            bool isOk = true;

            if (poco is not null && posDto is not null)
            {
                poco.DeviceCategory = posDto.DeviceCategory;
                poco.FirmwareRevision = posDto.FirmwareRevision;
                poco.InstallationDate = posDto.InstallationDate;
                poco.Interface = posDto.Interface;
                poco.LastConnectionDate = posDto.LastConnectionDate;

                poco.Manufacturer = posDto.ManufacturerName;
                poco.Model = posDto.ModelName;
                poco.Serial = posDto.SerialNumber;

                poco.CheckHealthState = posDto.CheckHealthState;
                poco.ErrorType = posDto.ErrorType;
                poco.ErrorCode = posDto.ErrorCode;
                poco.ErrorCodeExtended = posDto.ErrorCodeExtended;
                poco.State = posDto.State;
            }
            else
            {
                // The two flags show which side was missing; for example, a null poco with a
                // present model logs True then False. Nothing is written in this branch.
                _logger.Error("DevicePointOfServicePoco is null ? : {0},PointOfServiceModel is null ? : {1}",
                    poco is null,
                    posDto is null);

                isOk = false;
            }

            return isOk;
        }

        /// <summary>
        /// Reads the same thirteen poco fields that LoadEntity writes, with the name mapping
        /// reversed.
        /// </summary>
        protected virtual bool ExtractModel(DevicePointOfServicePoco poco, ref PointOfServiceModel result)
        {
            bool isOk = true;

            if (poco is null)
            {
                isOk = false;
            }
            else
            {
                if (result is null)
                {
                    result = new PointOfServiceModel();
                }

                result.DeviceCategory = poco.DeviceCategory;
                result.FirmwareRevision = poco.FirmwareRevision;
                result.InstallationDate = poco.InstallationDate;
                result.Interface = poco.Interface;
                result.LastConnectionDate = poco.LastConnectionDate;

                result.ManufacturerName = poco.Manufacturer;
                result.ModelName = poco.Model;
                result.SerialNumber = poco.Serial;

                result.ErrorCode = poco.ErrorCode;
                result.ErrorCodeExtended = poco.ErrorCodeExtended;
                result.ErrorType = poco.ErrorType;
                result.CheckHealthState = poco.CheckHealthState;
                result.State =  poco.State;
            }

            return isOk;
        }

        #endregion
    }
}
