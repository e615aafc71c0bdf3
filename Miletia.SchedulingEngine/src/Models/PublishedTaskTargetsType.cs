namespace Miletia.SchedulingEngine.Models
{
    /// <summary>
    /// What the targets of a published task name: devices or groups.
    /// </summary>
    public enum PublishedTaskTargetsType
    {
        Devices = 0,
        Groups = 1
    }
}
