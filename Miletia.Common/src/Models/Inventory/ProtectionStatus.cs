namespace Miletia.Common.Models.Inventory
{
    /// <summary>
    /// BitLocker protection of a volume.
    /// </summary>
    public enum ProtectionStatus
    {
        Off,
        On,
        Unknown,
        None
    }
}
