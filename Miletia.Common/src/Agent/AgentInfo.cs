/*
 * Serializable snapshot of an agent's state: network addresses, versions, start and hello dates,
 * write-filter state, tags, configuration, identity and features. UpdateInformations overwrites
 * most members from a newer snapshot but keeps this object's AgentIdentifier, ProductName and
 * WriteFiltersAvailable. Clone makes a new instance with the same values. Both only assign
 * references, so nested objects such as CustomTags, Networks, Configuration and AgentIdentity end
 * up shared between instances.
 */
using System;
using System.Xml.Serialization;
using Miletia.Common.Agent.Groups;
using Miletia.Common.Logging;

namespace Miletia.Common.Agent
{
    [Serializable]
    public class AgentInfo
    {
        /// <summary>
        /// Public fixed marker string. Nothing in this class reads it.
        /// </summary>
        public const string SHELL_IN_PERSISTANCE = "DON'T STORE THIS SHELL!";

        public bool SynchronisationEnabled { get; set; }
        public bool IsLocalServer { get; set; }

        public string AgentUrl { get; set; }

        public string MachineName { get; set; }
        public string IpAddress { get; set; }
        public string NetworkAddress { get; set; }
        public string MacAddress { get; set; }

        public Guid AgentIdentifier { get; set; }

        public DateTime AgentStartDate { get; set; }
        /// <summary>
        /// DeviceStartDate can be null, but AgentStartDate always holds a value (DateTime.MinValue
        /// when unset).
        /// </summary>
        public DateTime? DeviceStartDate { get; set; }

        public DateTime HelloDate { get; set; }

        public string DeviceAgentVersion { get; set; }
        public string PlatformVersion { get; set; }
        public string DotNetFrameworkVersion { get; set; }

        public Version ProfilVersion { get; set; }
        public Version ImageVersion { get; set; }

        public bool WriteFilterState { get; set; }
        public string WriteFilterType { get; set; }

        public string DefaultShell { get; set; }

        public CustomTags CustomTags { get; set; }

        public bool IsInPersistance { get; set; }

        /// <summary>
        /// Passing true to Obsolete makes any code reference a compile error. That is why neither
        /// Clone nor UpdateInformations copies this member.
        /// </summary>
        [Obsolete("obsolete don't use, don't remove", true)]
        public bool VncProxyCommandExecuted { get; set; }
        public string ProductName { get; set; }
        public OperatingSystemType OperatingSystemType { get; set; }
        public NetworksBaseModel Networks { get; set; }
        public bool WriteFiltersAvailable { get; set; }
        public bool InventoryEnabled { get; set; }
        /// <summary>
        /// Typed as an interface, so what it holds and how it serializes depend on the assigned
        /// implementation.
        /// </summary>
        public IAgentConfigurationBase Configuration { get; set; }
        public AgentIdentity AgentIdentity { get; set; }
        public AgentFeatures Features { get; set; }
        public string OsLanguage { get; set; }

        /// <summary>
        /// Copies each member except AgentIdentifier, ProductName, WriteFiltersAvailable and the
        /// obsolete flag, which keep their current values. A null argument throws
        /// NullReferenceException on the first copy, after the debug line is logged.
        /// </summary>
        public void UpdateInformations(AgentInfo newAgentInfo)
        {
            Logger.GetLogger(this).Debug("Update informations agent info");

            AgentUrl = newAgentInfo.AgentUrl;
            DefaultShell = newAgentInfo.DefaultShell;
            DeviceAgentVersion = newAgentInfo.DeviceAgentVersion;
            DotNetFrameworkVersion = newAgentInfo.DotNetFrameworkVersion;
            // Assigns the reference, so this object and newAgentInfo share one CustomTags instance
            // afterwards. The same holds for Networks, Configuration and AgentIdentity.
            CustomTags = newAgentInfo.CustomTags;
            HelloDate = newAgentInfo.HelloDate;
            ImageVersion = newAgentInfo.ImageVersion;
            Networks = newAgentInfo.Networks;
            IpAddress = newAgentInfo.IpAddress;
            IsInPersistance = newAgentInfo.IsInPersistance;
            IsLocalServer = newAgentInfo.IsLocalServer;
            MachineName = newAgentInfo.MachineName;
            MacAddress = newAgentInfo.MacAddress;
            PlatformVersion = newAgentInfo.PlatformVersion;
            ProfilVersion = newAgentInfo.ProfilVersion;
            SynchronisationEnabled = newAgentInfo.SynchronisationEnabled;

            DeviceStartDate = newAgentInfo.DeviceStartDate;
            AgentStartDate = newAgentInfo.AgentStartDate;
            WriteFilterState = newAgentInfo.WriteFilterState;
            WriteFilterType = newAgentInfo.WriteFilterType;
            InventoryEnabled = newAgentInfo.InventoryEnabled;
            Configuration = newAgentInfo.Configuration;
            NetworkAddress = newAgentInfo.NetworkAddress;
            OperatingSystemType = newAgentInfo.OperatingSystemType;
            AgentIdentity = newAgentInfo.AgentIdentity;
            Features = newAgentInfo.Features;
            OsLanguage = newAgentInfo.OsLanguage;
        }

        /// <summary>
        /// Shallow copy of every property except the obsolete one. Reference members are shared, so
        /// setting clone.CustomTags.Tag1 also changes this object's tags. Version objects are
        /// immutable, so sharing them has no such effect.
        /// </summary>
        public AgentInfo Clone()
        {
            return new AgentInfo
            {
                AgentUrl = AgentUrl,
                DefaultShell = DefaultShell,
                DeviceAgentVersion = DeviceAgentVersion,
                DotNetFrameworkVersion = DotNetFrameworkVersion,
                CustomTags = CustomTags,
                HelloDate = HelloDate,
                ImageVersion = ImageVersion,
                Networks = Networks,
                IsInPersistance = IsInPersistance,
                IsLocalServer = IsLocalServer,
                MachineName = MachineName,
                PlatformVersion = PlatformVersion,
                ProfilVersion = ProfilVersion,
                SynchronisationEnabled = SynchronisationEnabled,

                DeviceStartDate = DeviceStartDate,
                AgentStartDate = AgentStartDate,
                WriteFilterState = WriteFilterState,
                WriteFilterType = WriteFilterType,
                AgentIdentifier = AgentIdentifier,
                WriteFiltersAvailable = WriteFiltersAvailable,
                InventoryEnabled = InventoryEnabled,
                Configuration = Configuration,
                MacAddress = MacAddress,
                IpAddress = IpAddress,
                NetworkAddress = NetworkAddress,
                OperatingSystemType = OperatingSystemType,
                AgentIdentity = AgentIdentity,
                ProductName = ProductName,
                Features = Features,
                OsLanguage = OsLanguage
            };
        }
    }
}
