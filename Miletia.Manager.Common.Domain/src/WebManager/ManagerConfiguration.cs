using System;
using System.Runtime.Serialization;
using Miletia.Common.Utils;
using Miletia.Common.Roles;

namespace Miletia.Manager.Common.Domain.WebManager
{
    /// <summary>
    /// Key and value configuration pair; ToString renders it as "Key = Value".
    /// </summary>
    [DataContract(Name = "customProperty"), Serializable]
    [PreferenceAuthorizationTarget(Miletia.Common.Enum.Authorization.ReadWrite)]
    public class ManagerConfiguration
	{
        #region Members

        /// <summary>
        /// Clé de la configuration
        /// </summary>
        public virtual string Key { get; set; }
        
        /// <summary>
        /// Valeur de la configuration
        /// </summary>
        public virtual string Value { get; set; }
        
		#endregion

		#region Static members

        /// <summary>
        /// Plugins folder name
        /// </summary>
        public static string PluginsFolder = "Plugins";

        /// <summary>
        /// Resources folder name
        /// </summary>
        public static string ResourcesFolder = "Resources";
        
		#endregion

		#region Methods
        public override string ToString()
        {
            return Key + " = " + Value;
        }
        #endregion
    }
}
