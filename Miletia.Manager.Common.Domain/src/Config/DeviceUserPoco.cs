namespace Miletia.Manager.Common.Domain.Config
{
    using System;
    using Miletia.Manager.Common.Domain.Common;

    /// <summary>
    /// Class that represents an agent User.
    /// </summary>
    [Serializable]
    public class DeviceUserPoco : Entity
    {
        /// <summary>
        /// Get or set the user Name.
        /// </summary>
        public virtual string Name { get; set; }

        /// <summary>
        /// Get or set if the user is administrator.
        /// </summary>
        public virtual bool IsAdministrator { get; set; }
    }
}
