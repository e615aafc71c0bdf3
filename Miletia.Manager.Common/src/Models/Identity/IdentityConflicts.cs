/*
 * Compares a stored agent identity with another identity and records each kind of difference
 * found. CheckConflicts is the only way to build an instance, since the constructor is private; it
 * checks network cards and the security identifier always, and hostname, motherboard, bios and
 * disk drives only for agents at or above a version threshold. Each conflict found ORs a flag into
 * Type and stores a diff under the same key, so Type and the stored keys stay in step. The first
 * identity is treated as the previous state and the second as the current one, as the
 * PreviousContent and CurrentContent assignments show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Common.Agent;
using Miletia.Manager.Common.Utils;

namespace Miletia.Manager.Common.Models.Identity
{
    public class IdentityConflicts
    {
        /// <summary>
        /// Accumulated conflict flags, built with |= in CheckConflicts; it keeps the enum's default
        /// value when nothing differs.
        /// </summary>
        public IdentityConflictType Type { get; private set; }
        /// <summary>
        /// Diff per conflict type; created in the constructor and filled only through the private
        /// indexer setter.
        /// </summary>
        readonly IDictionary<IdentityConflictType, IDiff> _conflicts;

        private IdentityConflicts()
        {
            _conflicts = new Dictionary<IdentityConflictType, IDiff>();
        }

        /// <summary>
        /// Reading a type with no stored conflict returns null instead of throwing, so callers can
        /// test a type directly without first checking Type.
        /// </summary>
        public IDiff this[IdentityConflictType type]
        {
            get
            {
                IDiff diff = null;

                if (_conflicts.ContainsKey(type))
                    diff = _conflicts[type];

                return diff;
            }
            // Adds the entry or overwrites an existing one; only this class can write, which keeps
            // entries in step with Type.
            private set
            {
                if (_conflicts.ContainsKey(type))
                    _conflicts[type] = value;
                else
                    _conflicts.Add(type, value);
            }
        }

        /// <summary>
        /// Joins the conflict type names with " | ", for example "NetworkCards | Hostname"; with no
        /// conflicts the result is an empty string.
        /// </summary>
        public override string ToString()
        {
            return String.Join(" | ", _conflicts.Keys.Select(x => x.ToString()));
        }

        /// <summary>
        /// Compares the MAC lists of the two identities and returns null when no qualifying change
        /// is found. For example, with stored MACs {A, B} and other MACs {B, C}, added is {C} and
        /// removed is {A}. Except yields distinct values, so repeated MACs count once, and string
        /// comparison is case-sensitive.
        /// </summary>
        private static AddRemoveDiff<NetworkCard> GetNetworkCardsDiff(AgentIdentity agentIdentity, AgentIdentity otherIdentity)
        {
            AddRemoveDiff<NetworkCard> networkCardsDiff = null;

            string[] macAddresses = agentIdentity.GetNotRemovableMacAddresses();
            string[] otherMacAddresses = otherIdentity.GetNotRemovableMacAddresses();

            // When either MAC list is null no subtraction is done: added becomes a copy of the
            // other list, or null if that list is null too.
            string[] macAddressesAdded = null;
            if (macAddresses != null && otherMacAddresses != null)
                macAddressesAdded = otherMacAddresses.Except(macAddresses).ToArray();

            else macAddressesAdded = otherMacAddresses?.ToArray();

            // Mirrors the added case: with a null list on either side, removed becomes a copy of
            // the stored list or null.
            string[] macAddressesRemoved = null;
            if (otherMacAddresses != null && macAddresses != null)
                macAddressesRemoved = macAddresses.Except(otherMacAddresses).ToArray();

            else macAddressesRemoved = macAddresses?.ToArray();

            bool networkCardIdentifierAdded = macAddressesAdded != null && macAddressesAdded.Any();
            // A removal counts only if at least one stored card carrying a removed MAC has
            // Removable set to false; removals of removable cards alone raise no conflict.
            bool networkCardIdentifierRemoved = macAddressesRemoved != null && macAddressesRemoved.Any()
                                                    && agentIdentity.NetworkCards.Where(x => macAddressesRemoved.Contains(x.MacAddress))
                                                                                 .Any(x => x.Removable == false);

            if (networkCardIdentifierAdded || networkCardIdentifierRemoved)
            {
                // Cards are chosen by MAC only, so the removed array can include removable cards
                // that share a removed MAC; the side that did not qualify stays null.
                var added = networkCardIdentifierAdded ? otherIdentity.NetworkCards.Where(x => macAddressesAdded.Contains(x.MacAddress)).ToArray() : null;
                var removed = networkCardIdentifierRemoved ? agentIdentity.NetworkCards.Where(x => macAddressesRemoved.Contains(x.MacAddress)).ToArray() : null;

                networkCardsDiff = new AddRemoveDiff<NetworkCard>
                {
                    Added = added,
                    Removed = removed
                };
            }

            return networkCardsDiff;
        }

        /// <summary>
        /// Returns null when neither direction yields drives; otherwise both arrays are set, even
        /// if one of them is empty or null.
        /// </summary>
        private static AddRemoveDiff<DiskDrive> GetDiskDrivesDiff(AgentIdentity agentIdentity, AgentIdentity otherIdentity)
        {
            AddRemoveDiff<DiskDrive> diskDrivesDiff = null;

            // The same call with the two identities swapped gives the opposite direction: drives
            // appended in the other identity count as added, those only in the stored identity as
            // removed.
            DiskDrive[] diskDrivesAdded = agentIdentity.GetAppendedDiskDrives(otherIdentity);
            DiskDrive[] diskDrivesRemoved = otherIdentity.GetAppendedDiskDrives(agentIdentity);

            bool isDiskDriveAdded = diskDrivesAdded != null && diskDrivesAdded.Any();
            bool isDiskDriveRemmoved = diskDrivesRemoved != null && diskDrivesRemoved.Any();

            if (isDiskDriveAdded || isDiskDriveRemmoved)
            {
                diskDrivesDiff = new AddRemoveDiff<DiskDrive>
                {
                    Added = diskDrivesAdded,
                    Removed = diskDrivesRemoved
                };
            }

            return diskDrivesDiff;
        }

        /// <summary>
        /// Always returns an instance; when nothing differs it has no entries and Type keeps its
        /// default. Several checks can match at once, so Type may combine flags such as Hostname |
        /// Bios.
        /// </summary>
        public static IdentityConflicts CheckConflicts(AgentIdentity agentIdentity, AgentIdentity otherIdentity)
        {
            IdentityConflicts conflicts = new IdentityConflicts();

            // Without a network card list on the other identity the card check is skipped
            // entirely, so no card conflict can be reported.
            if (otherIdentity.NetworkCards != null)
            {
                var networkCardsDiff = GetNetworkCardsDiff(agentIdentity, otherIdentity);

                if (networkCardsDiff != null)
                {
                    conflicts.Type |= IdentityConflictType.NetworkCards;
                    conflicts[IdentityConflictType.NetworkCards] = networkCardsDiff;
                }
            }

            // An other identity whose identifier is Guid.Empty never raises this conflict,
            // whatever the stored identifier is.
            if (otherIdentity.SecurityIdentifier != Guid.Empty && agentIdentity.SecurityIdentifier != otherIdentity.SecurityIdentifier)
            {
                conflicts.Type |= IdentityConflictType.SecurityIdentifier;
                conflicts[IdentityConflictType.SecurityIdentifier] = new ContentDiff<Guid>
                {
                    PreviousContent = agentIdentity.SecurityIdentifier,
                    CurrentContent = otherIdentity.SecurityIdentifier
                };
            }

            // The version gate reads the stored agent's version, not the other identity's, and
            // covers the three text checks below.
            if (agentIdentity.AgentVersion >= GlobalManagerData.AgentIdentitySearchEngineBirthVersion)
            {
                // Blank incoming values are skipped; comparison ignores case under the invariant
                // culture, so "PC-01" and "pc-01" match, while a null stored value against a
                // non-blank incoming one is a conflict.
                if (!String.IsNullOrWhiteSpace(otherIdentity.Hostname) && !otherIdentity.Hostname.Equals(agentIdentity.Hostname, StringComparison.InvariantCultureIgnoreCase))
                {
                    conflicts.Type |= IdentityConflictType.Hostname;
                    conflicts[IdentityConflictType.Hostname] = new ContentDiff<String>
                    {
                        PreviousContent = agentIdentity.Hostname,
                        CurrentContent = otherIdentity.Hostname
                    };
                }

                if (!String.IsNullOrWhiteSpace(otherIdentity.Motherboard) && !otherIdentity.Motherboard.Equals(agentIdentity.Motherboard, StringComparison.InvariantCultureIgnoreCase))
                {
                    conflicts.Type |= IdentityConflictType.Motherboard;
                    conflicts[IdentityConflictType.Motherboard] = new ContentDiff<String>
                    {
                        PreviousContent = agentIdentity.Motherboard,
                        CurrentContent = otherIdentity.Motherboard
                    };
                }

                if (!String.IsNullOrWhiteSpace(otherIdentity.Bios) && !otherIdentity.Bios.Equals(agentIdentity.Bios, StringComparison.InvariantCultureIgnoreCase))
                {
                    conflicts.Type |= IdentityConflictType.Bios;
                    conflicts[IdentityConflictType.Bios] = new ContentDiff<String>
                    {
                        PreviousContent = agentIdentity.Bios,
                        CurrentContent = otherIdentity.Bios
                    };
                }
            }

            // Disk drives are compared only when the other identity lists them and the stored
            // agent passes the same version gate as the text checks.
            if (otherIdentity.DiskDrives != null && agentIdentity.AgentVersion >= GlobalManagerData.AgentIdentitySearchEngineBirthVersion)
            {
                AddRemoveDiff<DiskDrive> diskDrivesDiff = GetDiskDrivesDiff(agentIdentity, otherIdentity);

                if (diskDrivesDiff != null)
                {
                    conflicts.Type |= IdentityConflictType.DiskDrives;
                    conflicts[IdentityConflictType.DiskDrives] = diskDrivesDiff;
                }
            }

            return conflicts;
        }
    }
}
