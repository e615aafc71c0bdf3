/*
 * Supplies MVC controllers in three steps: it first checks whether an enabled plugin has claimed
 * the requested controller name, then tries the standard lookup, and finally searches the default
 * controllers of enabled plugins. The plugin list is read once in the constructor through a
 * read-only transaction and is kept for the factory's lifetime. The map of overridden names is
 * rebuilt from that list on every request. Plugin controllers are matched by type name plus the
 * Controller suffix.
 */
using Miletia.Common.Logging;
using Miletia.Controllers.Web.Common;
using Miletia.Dao;
using Miletia.Manager.PluginsEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace Miletia.Web.Manager
{
    /// <summary>
    /// This controller factory is able to load plugins controllers in addition to standard ones
    /// </summary>
    internal class ControllerFactory : DefaultControllerFactory
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Only the constructor fills this list. If loading fails part way, the list keeps whatever
        /// plugins were added before the failure, which may be none.
        /// </summary>
        private readonly IList<IManagerPlugin> _plugins;

        public ControllerFactory()
        {
            this._logger = Logger.GetLogger(this);
            this._plugins = new List<IManagerPlugin>();

            // Load enabled plugins in the controller factory
            DaoFactory daoFactory = new DaoFactory();
            var daoTransaction = daoFactory.CreateDaoTransaction();
            // The transaction is begun before it is marked read-only, and its session is closed in
            // the finally block whether or not the plugin query succeeds.
            daoTransaction.Begin(false);
            daoTransaction.IsReadOnly = true;
            try
            {
                var daoPlugin = daoFactory.CreateDaoPlugin(daoTransaction);
                var enabledPlugins = daoPlugin.GetAllEnabled();
                var pm = PluginsManager.Instance;
                foreach (var enabledPlugin in enabledPlugins)
                {
                    // Each enabled database entry is resolved through the plugin manager by its
                    // identifier, and the result is added as returned.
                    var plugin = pm.GetPlugin(enabledPlugin.PluginIdentifier);
                    this._plugins.Add(plugin);
                }
            }
            catch (Exception exception)
            {
                // A failure here does not stop the factory from being built; requests are then
                // served by the standard controllers plus any plugins already added.
                this._logger.Error("Unable to load enabled plugins while instantiating ControllerFactory", exception);
            }
            finally
            {
                daoTransaction.CloseSession();
            }
        }

        public override IController CreateController(RequestContext requestContext, string controllerName)
        {
            try
            {
                IManagerPlugin managerPlugin;
                var overriddenControllers = this.GetOverriddenControllers();
                // A name claimed by a plugin goes to that plugin's own controllers. Any other name
                // goes to the standard MVC lookup, which throws HttpException when no controller
                // type matches.
                return overriddenControllers.TryGetValue(controllerName, out managerPlugin) ?
                    this.GetPluginController(managerPlugin, controllerName) :
                    base.CreateController(requestContext, controllerName);
            }
            catch (HttpException)
            {
                // Search in default controllers of enabled plugins
                var webController =
                    this._plugins
                        .Select(plugin => plugin.GetDefaultController())
                        .Select(controller => this.GetWebController(controller, controllerName))
                        .FirstOrDefault(controller => controller != null);

                // The first plugin, in load order, whose default controller matches the name wins.
                if (webController != null)
                {
                    return webController;
                }

                this._logger.Error("Unable to find controller to create: " + controllerName + "Controller");
                // If no plugin matches, the original HttpException is rethrown unchanged.
                throw;
            }
        }

        private IController GetPluginController(IManagerPlugin managerPlugin, string controllerName)
        {
            // Returns the first of the claiming plugin's controllers whose type name matches.
            return managerPlugin.GetControllers()
                .Select(controller => this.GetWebController(controller, controllerName))
                .FirstOrDefault(webController => webController != null);
        }

        private IController GetWebController(IManagerPluginController controller, string controllerName)
        {
            // Anything that is not a WebController yields null, which the callers' FirstOrDefault
            // filters skip.
            var webController = controller as WebController;
            // Matches on the type name, ignoring case, with the Controller suffix, for example "Rule"
            // matches RuleController.
            return webController == null ? null
                : !string.Equals(webController.GetType().Name, controllerName + "Controller", StringComparison.OrdinalIgnoreCase) ? null : webController;
        }

        private IDictionary<string, IManagerPlugin> GetOverriddenControllers()
        {
            IDictionary<string, IManagerPlugin> overriddenControllers =
                new Dictionary<string, IManagerPlugin>(StringComparer.OrdinalIgnoreCase);
            foreach (var plugin in this._plugins)
            {
                foreach (var overriddenController in plugin.GetOverriddenControllers())
                {
                    // Names compare ignoring case, so Rule and rule are one claim. The first
                    // plugin in load order keeps the claim, and later claims are only logged.
                    if (!overriddenControllers.ContainsKey(overriddenController))
                    {
                        overriddenControllers.Add(overriddenController, plugin);
                    }
                    else
                    {
                        this._logger.Error("The controller " + overriddenController + " is already overridden");
                    }
                }
            }
            return overriddenControllers;
        }
    }
}
