/*
 * Maps device users to wp_device_user, storing each user's name and whether that user is an
 * administrator.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Dao.Mapping.Config
{
    /// <summary>
    /// Map for Device Users
    /// </summary>
    internal sealed class DeviceUserMap : ClassMap<DeviceUserPoco>
    {
        #region Fields
        /// <summary>
        /// suffixe name
        /// </summary>
        private const string suffixe = "device_user";
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor 
        /// </summary>
        public DeviceUserMap()
        {
            this.Table("wp_device_user");

            this.Id(x => x.Id);
            // No uniqueness or length is declared here, so several rows may share one name.
            this.Map(x => x.Name);  
            // Stored as a plain value column beside the name.
            this.Map(x => x.IsAdministrator);
        }
        #endregion
    }
}
