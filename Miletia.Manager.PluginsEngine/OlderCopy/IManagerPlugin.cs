/*
 * Contract that a type exported from a plugin DLL implements so PluginsManager can create it
 * through a public parameterless constructor. The manager reads its name, extensions and inventory
 * commands; the other members describe controllers, script and style files, triggers and platform
 * support.
 */
namespace Miletia.PluginsEngine
{
    using System.Collections.Generic;

    using Miletia.Common.Commands.Plugin;

    /// <summary>
    /// Basic plugin interface
    /// </summary>
    public interface IManagerPlugin
    {
        string PluginName { get; }

        IManagerPluginController GetDefaultController();

        IList<IManagerPluginController> GetControllers();
        IList<string> GetJsOrCssFiles();

        IList<string> GetOverriddenControllers();

        string GetTriggerAction(string triggerName);

        string HelpUrl { get; }

        string[] TriggersName { get; }

        IList<string> DynamicGroupsProperties { get; }

        bool IsWindowsCompatible { get; }

        bool IsLinuxCompatible { get; }

        IList<PluginCommand> GetCommandsToPlugWithInventory();

        IList<IManagerPluginExtension> GetPluginExtensions();
    }
}
