using System;

namespace Miletia.Manager.Common.Models.Identity
{
  /// <summary>
  /// Type of conflict for identity rules
  /// </summary>
  [FlagsAttribute]
  public enum IdentityConflictType
  {
    /// <summary>
    /// Each flag is a distinct bit, so conflicts combine. For example, Hostname | Bios = 0x14 = 20,
    /// and None (0) means no conflict.
    /// </summary>
    None              = 0x0,
    NetworkCards      = 0x1,
    SecurityIdentifier= 0x2,
    Hostname          = 0x4,
    Motherboard       = 0x8,
    Bios              = 0x10,
    DiskDrives        = 0x20,
    // Names the agent identifier search uses: the disks, the machine name, and both SID and hostname
    Drives            = DiskDrives,
    Machine           = Hostname,
    SecurityIdentifierHostname = SecurityIdentifier | Hostname
  }
}
