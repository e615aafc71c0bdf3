/*
 * Declares an empty marker attribute for methods only, not inherited by overrides.
 */
using System;

namespace Miletia.Manager.PluginsEngine
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    public class NotPluginMenuMethod : Attribute
    {
    }
}
