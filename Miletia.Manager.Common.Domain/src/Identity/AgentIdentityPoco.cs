/*
 * Stores an agent's reported identity as entity fields: agent and security ids, computer, network
 * cards, disk drives, hardware strings, version, host name and addresses. The AgentIdentity
 * constructor maps an incoming identity into this form, and ExtractAgentIdentity maps it back.
 * UpdateWith merges a newer report into the stored one and says whether anything changed. Network
 * cards, disk drives and the computer are converted in both directions by their own Poco types.
 * The status flags, the match list and the view times live only here and are never copied to or
 * from AgentIdentity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Common.Agent;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Identity
{
    [Serializable]
    public class AgentIdentityPoco : Entity
    {
        /// <summary>
        /// Both constructors set this to the current UTC time; they leave LastViewDateTime at its
        /// default.
        /// </summary>
        public virtual DateTime FirstViewDateTime { get; set; }

        public virtual DateTime LastViewDateTime { get; set; }

        public virtual Guid AgentIdentifier { get; set; }

        public virtual IList<NetworkCardIdentityPoco> NetworkCards { get; set; }

        public virtual Guid SecurityIdentifier { get; set; }

        public virtual ComputerIdentityPoco Computer { get; set; }

        public virtual string Motherboard { get; set; }

        public virtual string Bios { get; set; }

        public virtual IList<DiskDrivePoco> DiskDrives { get; set; }

        public virtual string AgentVersion { get; set; }

        public virtual string Hostname { get; set; }

        public virtual string IpAddress { get; set; }

        public virtual string MacAddress { get; set; }

        public virtual bool Failure { get; set; }

        public virtual bool Unenrolled { get; set; }

        public virtual bool Removed { get; set; }

        /// <summary>
        /// Both constructors start this as an empty list.
        /// </summary>
        public virtual IList<AgentIdentityPoco> Matches { get; set; }

        public virtual bool Orphan { get; set; }

        /// <summary>
        /// Default state: empty Guids, no network cards or disk drives, an empty
        /// ComputerIdentityPoco rather than null, and all flags false.
        /// </summary>
        public AgentIdentityPoco()
        {
            FirstViewDateTime = DateTime.UtcNow;
            AgentIdentifier   = Guid.Empty;
            NetworkCards      = null;
            SecurityIdentifier = Guid.Empty;
            Computer           = new ComputerIdentityPoco();
            Motherboard        = null;
            Bios               = null;
            DiskDrives         = null;
            AgentVersion       = null;
            Hostname           = null;
            IpAddress          = null;
            MacAddress         = null;
            Failure            = false;
            Unenrolled         = false;
            Removed            = false;
            Matches            = new List<AgentIdentityPoco>();
        }

        /// <summary>
        /// Copies the incoming identity field by field. Null network card and disk drive arrays
        /// stay null, and AgentVersion is kept as its ToString text. Throws ArgumentNullException
        /// when the argument is null.
        /// </summary>
        public AgentIdentityPoco(AgentIdentity agentIdentity)
        {
            if (agentIdentity is null)
                throw new ArgumentNullException(nameof(agentIdentity));

            FirstViewDateTime  = DateTime.UtcNow;
            AgentIdentifier    = agentIdentity.AgentIdentifier;
            NetworkCards       = agentIdentity.NetworkCards?.Select(x => new NetworkCardIdentityPoco(x)).ToList();
            SecurityIdentifier = agentIdentity.SecurityIdentifier;
            Computer           = new ComputerIdentityPoco(agentIdentity.Computer);
            Motherboard        = agentIdentity.Motherboard;
            Bios               = agentIdentity.Bios;
            DiskDrives         = agentIdentity.DiskDrives?.Select(x => new DiskDrivePoco(x)).ToList();
            AgentVersion       = agentIdentity.AgentVersion?.ToString();
            Hostname           = agentIdentity.Hostname;
            IpAddress          = agentIdentity.IpAddress;
            MacAddress         = agentIdentity.MacAddress;
            Failure            = false;
            Unenrolled         = false;
            Removed            = false;
            Matches            = new List<AgentIdentityPoco>();
        }

        /// <summary>
        /// Rebuilds an AgentIdentity. A stored list that is empty or missing comes back as a null
        /// array in both cases, so an empty list does not round-trip as an empty array.
        /// </summary>
        public virtual AgentIdentity ExtractAgentIdentity()
        {
            NetworkCard[] networkCards = null;
            if (NetworkCards != null && NetworkCards.Count > 0)
            {
                networkCards = NetworkCards.Select(x => x.ExtractNetworkCard()).ToArray();
            }

            // A null Computer yields a new Computer rather than null.
            var computer = Computer?.ExtractComputer() ?? new Computer();

            System.Version agentVersion = null;
            if (!string.IsNullOrWhiteSpace(AgentVersion))
            {
                // TryParse leaves agentVersion null when the text does not parse, so "2.1.0"
                // becomes version 2.1.0 while "abc" becomes null.
                System.Version.TryParse(AgentVersion, out agentVersion);
            }

            DiskDrive[] diskDrives = null;
            if (DiskDrives != null && DiskDrives.Count > 0)
            {
                diskDrives = DiskDrives.Select(x => x.ExtractDiskDrive()).ToArray();
            }

            return new AgentIdentity
            {
                AgentIdentifier    = AgentIdentifier,
                NetworkCards       = networkCards,
                SecurityIdentifier = SecurityIdentifier,
                Computer           = computer,
                Motherboard        = Motherboard,
                Bios               = Bios,
                DiskDrives         = diskDrives,
                AgentVersion       = agentVersion,
                Hostname           = Hostname,
                IpAddress          = IpAddress,
                MacAddress         = MacAddress
            };
        }

        /// <summary>
        /// Merges a newer identity and returns true if any stored field changed. Missing incoming
        /// values never erase stored ones: null lists, an empty SecurityIdentifier, a null
        /// Computer, Motherboard, Bios or AgentVersion, and blank Hostname, IpAddress or MacAddress
        /// are all skipped. AgentIdentifier, the view times and the flags are never touched.
        /// </summary>
        public virtual bool UpdateWith(AgentIdentity agentIdentity)
        {
            if (agentIdentity is null)
                throw new ArgumentNullException(nameof(agentIdentity));

            var isChange = false;

            if (agentIdentity.NetworkCards != null)
            {
                var networkCards =
                    NetworkCards?.Select(x => x.ExtractNetworkCard()).ToArray();

                // Cards are compared by position with NetworkCard.Equals, so the same cards in a
                // different order count as a change. A stored null list against an incoming empty
                // array also counts as a change and ends as an empty list.
                var hasChange = networkCards is null || agentIdentity.NetworkCards.Length != networkCards.Length;
                if (!hasChange)
                {
                    for (var i = 0; i < agentIdentity.NetworkCards.Length; i++)
                    {
                        if (!agentIdentity.NetworkCards[i].Equals(networkCards[i]))
                        {
                            hasChange = true;
                            break;
                        }
                    }
                }

                if (hasChange)
                {
                    if (NetworkCards == null)
                    {
                        NetworkCards = new List<NetworkCardIdentityPoco>();
                    }
                    else
                    {
                        // The existing list is cleared and refilled in place, so the same
                        // collection instance is kept.
                        NetworkCards.Clear();
                    }

                    foreach (var networkCard in agentIdentity.NetworkCards)
                    {
                        NetworkCards.Add(new NetworkCardIdentityPoco(networkCard));
                    }

                    isChange = true;
                }
            }

            // Guid.Empty is treated as not reported, so a known security id cannot be reset to
            // empty here.
            if (agentIdentity.SecurityIdentifier != Guid.Empty && SecurityIdentifier != agentIdentity.SecurityIdentifier)
            {
                SecurityIdentifier = agentIdentity.SecurityIdentifier;
                isChange           = true;
            }

            if (agentIdentity.Computer != null)
            {
                // Compared against a freshly extracted Computer; when a stored Computer exists,
                // its own UpdateWith copies the three fields.
                if (!agentIdentity.Computer.Equals(Computer?.ExtractComputer()))
                {
                    if (Computer == null)
                    {
                        Computer = new ComputerIdentityPoco(agentIdentity.Computer);
                        isChange = true;
                    }
                    else
                    {
                        isChange = Computer.UpdateWith(agentIdentity.Computer);
                    }
                }
            }

            // Only null is skipped; an empty string from the agent does replace the stored value.
            if (agentIdentity.Motherboard != null && Motherboard != agentIdentity.Motherboard)
            {
                Motherboard = agentIdentity.Motherboard;
                isChange    = true;
            }

            if (agentIdentity.Bios != null && Bios != agentIdentity.Bios)
            {
                Bios     = agentIdentity.Bios;
                isChange = true;
            }

            if (agentIdentity.DiskDrives != null)
            {
                var diskDrives =
                    DiskDrives?.Select(x => x.ExtractDiskDrive()).ToArray();

                // Disk drives follow the same ordered, whole-list replacement as network cards.
                var hasChange = diskDrives is null || agentIdentity.DiskDrives.Length != diskDrives.Length;
                if (!hasChange)
                {
                    for (var i = 0; i < agentIdentity.DiskDrives.Length; i++)
                    {
                        if (!agentIdentity.DiskDrives[i].Equals(diskDrives[i]))
                        {
                            hasChange = true;
                            break;
                        }
                    }
                }

                if (hasChange)
                {
                    if (DiskDrives == null)
                    {
                        DiskDrives = new List<DiskDrivePoco>();
                    }
                    else
                    {
                        DiskDrives.Clear();
                    }

                    foreach (var diskDrive in agentIdentity.DiskDrives)
                    {
                        DiskDrives.Add(new DiskDrivePoco(diskDrive));
                    }

                    isChange = true;
                }
            }

            if (agentIdentity.AgentVersion != null)
            {
                // Versions are compared as text, so the stored string must equal Version.ToString
                // of the incoming value to count as unchanged.
                if (AgentVersion != agentIdentity.AgentVersion?.ToString())
                {
                    AgentVersion = agentIdentity.AgentVersion?.ToString();
                    isChange     = true;
                }
            }

            if (!string.IsNullOrWhiteSpace(agentIdentity.Hostname) && Hostname != agentIdentity.Hostname)
            {
                Hostname = agentIdentity.Hostname;
                isChange = true;
            }

            if (!string.IsNullOrWhiteSpace(agentIdentity.IpAddress) && IpAddress != agentIdentity.IpAddress)
            {
                IpAddress = agentIdentity.IpAddress;
                isChange  = true;
            }

            if (!string.IsNullOrWhiteSpace(agentIdentity.MacAddress) && MacAddress != agentIdentity.MacAddress)
            {
                MacAddress = agentIdentity.MacAddress;
                isChange   = true;
            }

            return isChange;
        }
    }
}
