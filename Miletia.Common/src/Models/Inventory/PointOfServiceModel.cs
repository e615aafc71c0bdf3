/*
 * Hardware-inventory record for a point-of-service device that holds its health-check result,
 * error details and connection state beside its identity data; it overrides HardwareModel's
 * Message.
 */
using System;
using Miletia.Common.Agent;

namespace Miletia.Common.Models.Inventory
{
    public class PointOfServiceModel : HardwareModel
    {
        /// <summary>
        /// This is the only DateTime among these hardware records; other dates, such as
        /// InstallationDate, stay strings.
        /// </summary>
        public DateTime LastConnectionDate { get; set; }

        public string CheckHealthState { get; set; }

        public string ErrorCode { get; set; }

        public string ErrorCodeExtended { get; set; }

        /// <summary>
        /// ErrorType and State are typed enums, while ErrorCode and ErrorCodeExtended are kept as
        /// raw text.
        /// </summary>
        public PosErrorType ErrorType { get; set; }

        public ConnectionState State { get; set; }

        public string DeviceCategory { get; set; }

        public string ManufacturerName { get; set; }

        public string ModelName { get; set; }

        public string SerialNumber { get; set; }

        public string InstallationDate { get; set; }

        public string Interface { get; set; }

        public string FirmwareRevision { get; set; }

        public override string Message { get; set; }
    }
}
