using System;
using Miletia.Common.Models.Inventory;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Inventory.Device
{
    /// <summary>
    /// Point-of-service peripheral reported by a device.
    /// </summary>
    [Serializable]
    public class DevicePointOfServicePoco : HardwareEntity, IEquatable<DevicePointOfServicePoco>
    {
        public virtual string DeviceCategory { get; set; }

        public virtual string FirmwareRevision { get; set; }

        public virtual string InstallationDate { get; set; }

        public virtual string Interface { get; set; }

        public virtual DateTime LastConnectionDate { get; set; }

        public virtual string ErrorCode { get; set; }

        public virtual string ErrorCodeExtended { get; set; }

        public virtual string CheckHealthState { get; set; }

        public virtual PosErrorType ErrorType { get; set; }

        public virtual ConnectionState State { get; set; }

        public virtual bool Equals(DevicePointOfServicePoco other)
        {
            return Equals((object)other);
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj) && obj is DevicePointOfServicePoco other && DeviceCategory == other.DeviceCategory
                   && FirmwareRevision == other.FirmwareRevision && InstallationDate == other.InstallationDate
                   && Interface == other.Interface && LastConnectionDate == other.LastConnectionDate && ErrorCode == other.ErrorCode
                   && ErrorCodeExtended == other.ErrorCodeExtended && CheckHealthState == other.CheckHealthState
                   && ErrorType == other.ErrorType && State == other.State;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
