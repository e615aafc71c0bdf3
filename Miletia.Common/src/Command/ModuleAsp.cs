/*
 * Class attribute holding a view name, set only through its constructor.
 */
using System;

namespace Miletia.Common.Command
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ModuleAsp : Attribute
    {
        public string View { get; private set; }

        public ModuleAsp(string view)
        {
            View = view;
        }
    }
}
