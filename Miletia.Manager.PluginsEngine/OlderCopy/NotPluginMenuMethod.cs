/*
 * Marker attribute with no data, usable only on methods and not inherited by overriding methods.
 */
using System;

namespace Miletia.PluginsEngine
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    public class NotPluginMenuMethod : Attribute
    {
        public NotPluginMenuMethod()
        {
        }
    }
}
