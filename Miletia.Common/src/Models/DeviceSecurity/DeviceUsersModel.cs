/*
 * Groups the serializable models for a device's users, health figures, per-user restrictions and a
 * RAM drive. The two list types derive from List<T> and implement IModelList<T>. They can be
 * filled and iterated like ordinary lists while still carrying the same MessageNumber,
 * MessageParams and Message fields as the single-item models they contain.
 */
using System;
using System.Collections.Generic;

namespace Miletia.Common.Models.DeviceSecurity
{
    /// <summary>
    /// The object is itself the collection of users, so its entries and an overall message travel
    /// together in one instance.
    /// </summary>
    [Serializable]
    public class DeviceUsersModel : List<DeviceUserModel>, IModelList<DeviceUserModel>
    {
        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }
        public string Message { get; set; }
    }

    [Serializable]
    public class DeviceUserModel : IModelCommand
    {
        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }
        public string Message { get; set; }

        public string Name { get; set; }
        public bool IsAdministrator { get; set; }
    }

    [Serializable]
    public class DeviceHealthModel : IModelCommand
    {
        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Held as a long, so values above the int maximum of 2,147,483,647 still fit.
        /// </summary>
        public long AvailableFreeSpace { get; set; }
        public int AverageCpuConsumption { get; set; }
        public int AverageRamConsumption { get; set; }
        public string SmartStatus { get; set; }
    }

    /// <summary>
    /// Has the same shape as DeviceUsersModel: the entries are the list, and the message fields
    /// describe the whole batch.
    /// </summary>
    [Serializable]
    public class UsersRestrictionsModel : List<UserRestrictionModel>, IModelList<UserRestrictionModel>
    {
        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }
        public string Message { get; set; }
    }

    [Serializable]
    public class UserRestrictionModel : IModelCommand
    {
        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }
        /// <summary>
        /// Username
        /// </summary>
        public string User { get; set; }

        /// <summary>
        /// Does this user has is rights restricted for the device
        /// </summary>
        public bool IsRestricted { get; set; }

        public string Message { get; set; }
    }

    [Serializable]
    public class RamDriveModel : IModelCommand
    {
        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }

        public string DriveLetter { get; set; }

        public int DiskSize { get; set; }

        public string Message { get; set; }
        /// <summary>
        /// Reports the outcome as a flag, separately from the message fields.
        /// </summary>
        public bool Success { get; set; }
    }
}
