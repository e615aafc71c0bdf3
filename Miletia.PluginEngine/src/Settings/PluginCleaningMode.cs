namespace Miletia.PluginEngine.Settings
{
    /// <summary>
    /// None is distinct from Default, which is the zero value.
    /// </summary>
    public enum PluginCleaningMode
    {
        Default = 0x00000000,
        None = 0x00000001,
        OnDemand = 0x00000002,
        AutoExecution = 0x00000003
    }
}
