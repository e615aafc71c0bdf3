using System;

namespace Miletia.PluginEngine.Core
{
    /// <summary>
    /// Marks a public plugin method as the handler of the named action.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method )]
    public class ActionAttribute : Attribute
    {
        public ActionAttribute( string name )
        {
            Name = name;
        }

        public string Name { get; }
    }
}
