/*
 * Holds the data that identifies an agent: identifiers, network cards, disk drives, computer
 * description, versions and a revision tag, all serializable to JSON with Newtonsoft attributes.
 * AgentIdentity, Computer, DiskDrive and NetworkCard each override Equals and GetHashCode over
 * their own fields. AgentIdentity compares its arrays and nested objects through the nested types'
 * Equals. Constructors pick the revision string: "rev-1" by default, "rev-N" for an explicit
 * number, and "rev-2" when an AgentType is given. Members tagged Ignore are left out of JSON when
 * they hold their default value.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using Miletia.Common.Utils;

namespace Miletia.Common.Agent
{
    [Serializable]
    public class AgentIdentity
    {
        /// <summary>
        /// With Populate, a JSON document that lacks this member deserializes to the default Guid
        /// rather than leaving it unset. The value is still written when it equals the default.
        /// SecurityIdentifier below is handled the same way.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public Guid AgentIdentifier { get; set; }
        public NetworkCard[] NetworkCards { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public Guid SecurityIdentifier { get; set; }
        public Computer Computer { get; set; }

        /// <summary>
        /// Ignore drops the member from JSON output while it is null, and the same goes for the
        /// other string members tagged this way.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Motherboard { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Bios { get; set; }
        public DiskDrive[] DiskDrives { get; set; }

        /// <summary>
        /// Though marked obsolete, GeneratedHash and SavedHash still take part in both Equals and
        /// GetHashCode, so changing either makes two identities unequal.
        /// </summary>
        [Obsolete]
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string GeneratedHash { get; set; } //de l'ancien systeme d'identité
        [Obsolete]
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string SavedHash { get; set; } //de l'ancien systeme d'identité

        /// <summary>
        /// A null Version is left out of the JSON. Equals treats null on only one side as a
        /// difference.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public Version AgentVersion { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Hostname { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string IpAddress { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string MacAddress { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public Version PreviousAgentVersion { get; set; }

        /// <summary>
        /// Revision has no JsonProperty attribute, so it is always serialized. The constructors set
        /// it.
        /// </summary>
        public string Revision { get; set; }

        /// <summary>
        /// AgentType is used in neither GetHashCode nor Equals, so two identities that differ only
        /// in AgentType compare equal.
        /// </summary>
        public AgentType AgentType { get; set; }

        /// <summary>
        /// NetworkCards starts null while Computer starts as an empty instance. Two freshly built
        /// identities are therefore equal, since null matches null and the empty Computers match
        /// field by field.
        /// </summary>
        public AgentIdentity()
        {
            this.NetworkCards = null;
            this.Revision = "rev-1";
            this.Computer = new Computer();
        }
        /// <summary>
        /// Runs the default constructor first, so Computer is set, then replaces the revision: for
        /// example, revision 3 gives "rev-3".
        /// </summary>
        public AgentIdentity(int revision) : this()
        {
            this.Revision = string.Format("rev-{0}", revision);
        }

        /// <summary>
        /// Chains through this(2), so the revision is "rev-2" before AgentType is assigned.
        /// </summary>
        public AgentIdentity(AgentType agentType) : this(2)
        {
            this.AgentType = agentType;
        }

        /// <summary>
        /// XORs one hash per member. Null strings hash as the empty string, a null Computer or
        /// Version contributes 0, and the arrays go through ArrayUtils.ArrayHashCode. The members
        /// are the same set Equals compares.
        /// </summary>
        public override int GetHashCode()
        {
            return
                AgentIdentifier.GetHashCode() ^
                ArrayUtils.ArrayHashCode(NetworkCards) ^
                SecurityIdentifier.GetHashCode() ^
                (Computer?.GetHashCode() ?? 0) ^
                (Motherboard ?? string.Empty).GetHashCode() ^
                (Bios ?? string.Empty).GetHashCode() ^
                ArrayUtils.ArrayHashCode(DiskDrives) ^
                (GeneratedHash ?? string.Empty).GetHashCode() ^
                (SavedHash ?? string.Empty).GetHashCode() ^
                (AgentVersion?.GetHashCode() ?? 0) ^
                (Hostname ?? string.Empty).GetHashCode() ^
                (IpAddress ?? string.Empty).GetHashCode() ^
                (MacAddress ?? string.Empty).GetHashCode() ^
                (PreviousAgentVersion?.GetHashCode() ?? 0) ^
                (Revision ?? string.Empty).GetHashCode();
        }

        /// <summary>
        /// Returns false for null or for an object that is not an AgentIdentity. Because it uses
        /// "as", a subclass instance is accepted.
        /// </summary>
        public override bool Equals(object other)
        {
            var otherIdentity = other as AgentIdentity;
            if (otherIdentity == null)
            {
                return false;
            }
            // Every reference member is checked the same way. If only one side is null they are
            // unequal. If both are null, the check passes. If both are set, their contents are
            // compared.
            if (this.NetworkCards == null && otherIdentity.NetworkCards != null)
            {
                return false;
            }
            if (this.NetworkCards != null && otherIdentity.NetworkCards == null)
            {
                return false;
            }
            // SequenceEqual needs equal lengths and matching order, using NetworkCard.Equals per
            // element. The same two cards listed in swapped order make the identities unequal.
            if (this.NetworkCards != null && otherIdentity.NetworkCards != null && !this.NetworkCards.SequenceEqual(otherIdentity.NetworkCards))
            {
                return false;
            }
            if (this.Computer == null && otherIdentity.Computer != null)
            {
                return false;
            }
            if (this.Computer != null && otherIdentity.Computer == null)
            {
                return false;
            }
            // Computer.Equals compares manufacturer, model and operating system.
            if (this.Computer != null && otherIdentity.Computer != null && !this.Computer.Equals(otherIdentity.Computer))
            {
                return false;
            }
            if (this.DiskDrives == null && otherIdentity.DiskDrives != null)
            {
                return false;
            }
            if (this.DiskDrives != null && otherIdentity.DiskDrives == null)
            {
                return false;
            }
            if (this.DiskDrives != null && otherIdentity.DiskDrives != null && !this.DiskDrives.SequenceEqual(otherIdentity.DiskDrives))
            {
                return false;
            }
            if (this.AgentVersion == null && otherIdentity.AgentVersion != null)
            {
                return false;
            }
            if (this.AgentVersion != null && otherIdentity.AgentVersion == null)
            {
                return false;
            }
            // Version.Equals compares every component, so 1.2 and 1.2.0 differ, because an unset
            // build number is -1 rather than 0.
            if (this.AgentVersion != null && otherIdentity.AgentVersion != null && !this.AgentVersion.Equals(otherIdentity.AgentVersion))
            {
                return false;
            }
            if (this.PreviousAgentVersion == null && otherIdentity.PreviousAgentVersion != null)
            {
                return false;
            }
            if (this.PreviousAgentVersion != null && otherIdentity.PreviousAgentVersion == null)
            {
                return false;
            }
            if (this.PreviousAgentVersion != null && otherIdentity.PreviousAgentVersion != null && !this.PreviousAgentVersion.Equals(otherIdentity.PreviousAgentVersion))
            {
                return false;
            }

            // String members use ordinal, case-sensitive ==. Null and "" count as different here
            // even though GetHashCode treats them alike.
            return
                this.AgentIdentifier == otherIdentity.AgentIdentifier &&
                this.SecurityIdentifier == otherIdentity.SecurityIdentifier &&
                this.Motherboard == otherIdentity.Motherboard &&
                this.Bios == otherIdentity.Bios &&
                this.GeneratedHash == otherIdentity.GeneratedHash &&
                this.SavedHash == otherIdentity.SavedHash &&
                this.Hostname == otherIdentity.Hostname &&
                this.IpAddress == otherIdentity.IpAddress &&
                this.MacAddress == otherIdentity.MacAddress &&
                this.Revision == otherIdentity.Revision;
        }
    }

    /// <summary>
    /// Description of the machine: manufacturer, model and operating system strings, each left out
    /// of JSON when null.
    /// </summary>
    [Serializable]
    public class Computer
    {
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Manufacturer { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Model { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string OperatingSystem { get; set; }

        /// <summary>
        /// XOR of the three string hashes, with null treated as the empty string.
        /// </summary>
        public override int GetHashCode()
        {
            return
                (Manufacturer ?? string.Empty).GetHashCode() ^
                (Model ?? string.Empty).GetHashCode() ^
                (OperatingSystem ?? string.Empty).GetHashCode();
        }

        public override bool Equals(object other)
        {
            var otherComputer = other as Computer;
            if (otherComputer == null)
            {
                return false;
            }

            // Ordinal comparison of all three strings. A null field equals only another null.
            return
                Manufacturer == otherComputer.Manufacturer &&
                Model == otherComputer.Model &&
                OperatingSystem == otherComputer.OperatingSystem;
        }
    }

    /// <summary>
    /// A disk identified by model and serial number. The array of these in AgentIdentity is
    /// compared element by element in order.
    /// </summary>
    [Serializable]
    public class DiskDrive
    {
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Model { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string SerialNumber { get; set; }

        public override int GetHashCode()
        {
            return
                (Model ?? string.Empty).GetHashCode() ^
                (SerialNumber ?? string.Empty).GetHashCode();
        }

        /// <summary>
        /// Equal only when both Model and SerialNumber match ordinally.
        /// </summary>
        public override bool Equals(object other)
        {
            var otherDiskDrive = other as DiskDrive;
            if (otherDiskDrive == null)
            {
                return false;
            }

            return
                Model == otherDiskDrive.Model &&
                SerialNumber == otherDiskDrive.SerialNumber;
        }
    }

    /// <summary>
    /// One network adapter: name, IPv4 and IPv6 addresses, MAC address and a flag set of adapter
    /// kinds.
    /// </summary>
    [Serializable]
    public class NetworkCard
    {
        /// <summary>
        /// Bit flags that can combine. For example, Removable | Software has the value 5.
        /// </summary>
        [Flags]
        public enum Type
        {
            Unknown = 0,
            Removable = 1,
            Hardware = 2,
            Software = 4
        }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Name { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string IPv4Address { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string IPv6Address { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string MacAddress { get; set; }

        /// <summary>
        /// With Ignore, Unknown (0) is left out of the JSON, and a missing value reads back as
        /// Unknown.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public Type AdapterType { get; set; }

        /// <summary>
        /// Derived from AdapterType and excluded from JSON. AdapterType 3 (Removable | Hardware)
        /// gives true, and 2 (Hardware) gives false.
        /// </summary>
        [JsonIgnore]
        public bool Removable
        {
            get
            {
                return (AdapterType & Type.Removable) == Type.Removable;
            }
        }

        public override int GetHashCode()
        {
            return
                (Name ?? string.Empty).GetHashCode() ^
                (IPv4Address ?? string.Empty).GetHashCode() ^
                (IPv6Address ?? string.Empty).GetHashCode() ^
                (MacAddress ?? string.Empty).GetHashCode() ^
                AdapterType.GetHashCode();
        }

        /// <summary>
        /// AdapterType is compared as a whole value, so Removable | Hardware is not equal to
        /// Hardware alone.
        /// </summary>
        public override bool Equals(object other)
        {
            var otherNetworkCard = other as NetworkCard;
            if (otherNetworkCard == null)
            {
                return false;
            }

            return
                Name == otherNetworkCard.Name &&
                IPv4Address == otherNetworkCard.IPv4Address &&
                IPv6Address == otherNetworkCard.IPv6Address &&
                MacAddress == otherNetworkCard.MacAddress &&
                AdapterType == otherNetworkCard.AdapterType;
        }
    }
}
