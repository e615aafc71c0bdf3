/*
 * The host gives a plugin its context, through the property or SetContext, then runs named actions
 * with a parameter string and gets a PluginResult back.
 */
using System.Collections.Generic;
using System.Reflection;

namespace Miletia.Common.Plugin
{
    public interface IPlugin
    {
        IPluginContext context { get; set; }
        List<Assembly> LoadedAssemblies { get; set; }
        string Name { get; }

        void SetContext(IPluginContext context);

        PluginResult ExecuteAction(string action, string parameters);
    }
}
