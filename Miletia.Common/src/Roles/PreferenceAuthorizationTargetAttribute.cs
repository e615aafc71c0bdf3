using System;
using Miletia.Common.Enum;

namespace Miletia.Common.Roles
{
    /// <summary>
    /// Marks a class whose records are user preferences, with the access the roles need on them.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PreferenceAuthorizationTargetAttribute : Attribute
    {
        public PreferenceAuthorizationTargetAttribute(Authorization authorization)
        {
            Authorization = authorization;
        }

        public Authorization Authorization { get; private set; }
    }
}
