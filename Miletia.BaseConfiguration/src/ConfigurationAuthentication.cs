using System.Collections.Generic;

namespace Miletia.BaseConfiguration
{
    /// <summary>
    /// Configuration about authentication parameters
    /// </summary>
    public class ConfigurationAuthentication : ConfigurationBase
    {
        /// <summary>
        /// Property to configure the authentication mode (application or LDAP)
        /// </summary>
        public const string AUTHENTICATION_MODE = "authentication_mode";

        /// <summary>
        /// Property to configure the name of the LDAP server
        /// </summary>
        public const string AUTHENTICATION_LDAP_SERVER = "authentication_ldap_server";

        /// <summary>
        /// Property to configure the creation of an account for user unknown during LDAP authentication
        /// </summary>
        public const string AUTHENTICATION_CREATE_ACCOUNT = "authentication_create_account";

        /// <summary>
        /// Property to configure the active directory group for external authentication access
        /// </summary>
        public const string AUTHENTICATION_GROUP_ACCESS = "authentication_group_access";

        /// <summary>
        /// Property to enable checking for active directory group for external authentication access
        /// </summary>
        public const string AUTHENTICATION_GROUP_ENABLE = "authentication_group_enable";
        
        /// <summary>
        /// Property to configure the profile that will be used when a user is automatically provisioned from the AD
        /// </summary>
        public const string DEFAULT_AD_PROFILE = "default_ad_profile";

        /// <summary>
        /// Property to configure the group names that will be used when a user is automatically provisioned from the AD, contains a serialized list of string
        /// </summary>
        public const string DEFAULT_AD_GROUPS = "default_ad_groups";

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="applicationManager"></param>
        public ConfigurationAuthentication(IApplicationManager applicationManager)
            : base(applicationManager)
        {
            
        }

        #endregion
        #region Properties

        /// <summary>
        /// Default configuration
        /// </summary>
        protected override IDictionary<string, object> DefaultConfiguration
        {
            // A new dictionary is built on every read, so callers cannot change the defaults seen
            // by later checks.
            get
            {
                // AUTHENTICATION_MODE is seeded as the int 0, so it is written whenever the stored
                // value is null or blank. The empty string defaults (LDAP server, group access, AD
                // groups, AD profile) are written only when the key is absent, so a blank value an
                // administrator saved is kept.
                return new Dictionary<string, object>
                {
                    { ConfigurationAuthentication.AUTHENTICATION_CREATE_ACCOUNT, "0" },
                    { ConfigurationAuthentication.AUTHENTICATION_MODE, 0 },
                    { ConfigurationAuthentication.AUTHENTICATION_LDAP_SERVER, "" },
                    { ConfigurationAuthentication.AUTHENTICATION_GROUP_ENABLE, "0" },
                    { ConfigurationAuthentication.AUTHENTICATION_GROUP_ACCESS, "" },
                    { ConfigurationAuthentication.DEFAULT_AD_PROFILE, string.Empty },
                    { ConfigurationAuthentication.DEFAULT_AD_GROUPS, string.Empty }
                };
            }
        }

        #endregion
    }
}
