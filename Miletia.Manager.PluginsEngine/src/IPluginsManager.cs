/*
 * Exposes lookup of a typed extension from a plugin by identifier.
 */
namespace Miletia.Manager.PluginsEngine
{
    public interface IPluginsManager
    {
        T GetPluginExtension<T>(System.Guid pluginIdentifier) where T: class, IManagerPluginExtension;
    }
}
