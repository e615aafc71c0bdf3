using System;

namespace Miletia.Common.Models.DeviceSecurity
{
    /// <summary>
    /// The members of the device's administrators group.
    /// </summary>
    [Serializable]
    public class AdministratorUsersModel : ModelList<AdministratorUserModel>
    {
    }

    [Serializable]
    public class AdministratorUserModel : IModelCommand
    {
        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }
        public string Message { get; set; }
        public string Name { get; set; }
        public string FullName { get; set; }
        public string Membership { get; set; }
        public string Status { get; set; }
        public string Description { get; set; }
        public DateTime? LastLogin { get; set; }
    }
}
