using System.Collections.Generic;
using Miletia.Common.Commands.Plugin;

namespace Miletia.Manager.PluginsEngine
{
    /// <summary>
    /// Represents a plugin which must/could be implemented by management plugins.
    /// A plugin is composed of some controllers which represent the advance dialogs which permit to manage the plugin.
    /// A plugin has got trigger to add a menu in remote clients context menu. Those triggers uses client commands.
    /// </summary>
    public interface IManagerPlugin
    {
        /// <summary>
        /// The plugin name (used to identify the plugin in database)
        /// </summary>
        string PluginName { get; }

        /// <summary>
        /// The help url link to online documentation help or simple file in jar/help directory. 
        /// Help walue must be "http://xxx.xxx.xxx/help/index at the end
        /// </summary>
        string HelpUrl { get; }

        /// <summary>
        /// Get the default controller. The controller which will be executed on double click on data model view.
        /// If the default controller is null then menu items of controllers will be displayed on a direct right click
        /// on data model. In case of multiple controllers, they will be shown in a context menu
        /// </summary>
        /// <returns>An instance of IPluginControler implementation</returns>
        IManagerPluginController GetDefaultController();

        /// <summary>
        /// Get the controllers to expose in plugin menu
        /// </summary>
        /// <returns>the list of IPluginController implementations</returns>
        IList<IManagerPluginController> GetControllers();

        /// <summary>
        /// Get the js or css file to add in the applet in edit mode
        /// </summary>
        /// <returns>The list of css or js filename or url (e.g. : myembedded.css or http://www.test.com/myscript.js)</returns>
        IList<string> GetJsOrCssFiles();

        /// <summary>
        /// Property names that this plugin makes available to dynamic groups.
        /// </summary>
        IList<string> DynamicGroupsProperties { get; }

        /// <summary>
        /// Trigger names accepted by GetTriggerAction.
        /// </summary>
        string[] TriggersName { get; }

        /// <summary>
        /// Get the javascript action function name for the given trigger name.
        /// </summary>
        string GetTriggerAction(string triggerName);

        /// <summary>
        /// Tells whether the plugin supports Windows devices.
        /// </summary>
        bool IsWindowsCompatible { get; }

        /// <summary>
        /// Tells whether the plugin supports Linux devices.
        /// </summary>
        bool IsLinuxCompatible { get; }

        /// <summary>
        /// Get the name of overridden controllers (the name of intern controller to override) 
        /// </summary>
        IList<string> GetOverriddenControllers();

        /// <summary>
        /// Commands attached to inventory; PluginsManager overwrites each command's PluginID.
        /// Throwing NotImplementedException is accepted and means there are none.
        /// </summary>
        IList<PluginCommand> GetCommandsToPlugWithInventory();

        /// <summary>
        /// Extensions searched by interface name in PluginsManager.GetPluginExtension.
        /// </summary>
        IList<IManagerPluginExtension> GetPluginExtensions();
    }
}
