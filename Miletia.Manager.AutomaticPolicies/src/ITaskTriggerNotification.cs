namespace Miletia.Manager.AutomaticPolicies
{
    /// <summary>
    /// Task trigger data that is sent as a mail notification: the engine builds its recipe from the
    /// data instead of looking up the stored recipes.
    /// </summary>
    public interface ITaskTriggerNotification : ITaskTriggerData
    {
    }
}
