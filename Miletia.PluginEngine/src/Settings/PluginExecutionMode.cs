namespace Miletia.PluginEngine.Settings
{
    /// <summary>
    /// Default is zero, so an unset value means Default.
    /// </summary>
    public enum PluginExecutionMode
    {
        Default = 0x00000000,
        OnDemand = 0x00000001,
        AutoExecution = 0x00000002
    }
}
