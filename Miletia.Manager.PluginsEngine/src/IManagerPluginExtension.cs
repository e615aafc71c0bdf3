namespace Miletia.Manager.PluginsEngine
{
    /// <summary>
    /// Marks an extension a plugin exposes through GetPluginExtensions; PluginsManager finds it by
    /// the name of the interface it implements.
    /// </summary>
    public interface IManagerPluginExtension
    {
    }
}
