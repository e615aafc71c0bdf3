/*
 * Controller contract linked to its owning plugin, with a boolean-returning entry point taking
 * untyped parameters.
 */
namespace Miletia.PluginsEngine
{
    public interface IManagerPluginController
    {
        IManagerPlugin Plugin { get; }
        bool ExecuteActions(object[] parameters);
    }
}
