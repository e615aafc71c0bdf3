/*
 * Marker attribute; LogonAuthorize skips all its checks when an action or controller carries it.
 */
using System;

namespace Miletia.Controllers.Web.Common
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public sealed class AllowAnonymousAttribute : Attribute { }
}
