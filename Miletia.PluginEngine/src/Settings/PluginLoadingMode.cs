namespace Miletia.PluginEngine.Settings
{
    /// <summary>
    /// Default is zero, so an unset value means Default.
    /// </summary>
    public enum PluginLoadingMode
    {
        Default = 0x00000000,
        OnDemand = 0x00000001,
        AtStartup = 0x00000002
    }
}
