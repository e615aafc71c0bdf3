/*
 * Extension methods on AgentIdentity. Conflict checking is handed straight to
 * IdentityConflicts.CheckConflicts, and GetAppendedDiskDrives compares two identities' disk drive
 * arrays slot by slot.
 */
using System;
using System.Linq;
using Miletia.Common.Agent;

namespace Miletia.Manager.Common.Models.Identity
{
    public static class IdentityConflictsExtensions
    {
        public static IdentityConflicts CheckConflictsWith(this AgentIdentity agentIdentity, AgentIdentity otherIdentity)
        {
            return IdentityConflicts.CheckConflicts(agentIdentity, otherIdentity);
        }

        /// <summary>
        /// Returns the drives of other that are new or changed at their index. For example, current
        /// [A, B] and other [A, C, D] give [C, D]. Drives that only current has are not reported.
        /// </summary>
        internal static DiskDrive[] GetAppendedDiskDrives(this AgentIdentity current, AgentIdentity other)
        {
            DiskDrive[] diskDrives = null;
            // When current has no drives, all of other's drives come back as a new array, or null
            // if other has none either. When only other has none, the result stays null.
            if (current.DiskDrives != null)
            {
                if (other.DiskDrives != null)
                {
                    var diskDriveChanges = new System.Collections.Generic.List<DiskDrive>();
                    for (int i = 0; i < other.DiskDrives.Length; i++)
                    {
                        var otherDiskDrive = other.DiskDrives[i];

                        var currentDiskDrive = current.DiskDrives.Length > i
                            ? current.DiskDrives[i]
                            : null;

                        if (currentDiskDrive == null
                            || !otherDiskDrive.Equals(currentDiskDrive))
                        {
                            diskDriveChanges.Add(otherDiskDrive);
                        }
                    }

                    diskDrives = diskDriveChanges.ToArray();
                }
            }
            else
                diskDrives = other.DiskDrives?.ToArray();

            return diskDrives;
        }
    }
}
