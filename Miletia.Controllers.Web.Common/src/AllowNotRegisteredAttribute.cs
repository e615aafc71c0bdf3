/*
 * Marker attribute with no members, applicable only to methods.
 */
using System;

namespace Miletia.Controllers.Web.Common
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class AllowNotRegisteredAttribute : Attribute { }
}
