namespace Miletia.BaseConfiguration
{
    /// <summary>
    /// Names of the optional appSettings keys of the manager, read with nameof(...).
    /// </summary>
    public enum ConfigurationKeys
    {
        AutoInventoryQueueSize,
        AutoInventoryMQTTLoad,
        AutoInventoryPriorityQueueSize
    }
}
