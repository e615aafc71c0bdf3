using System;

namespace Miletia.Common.Utils
{
    /// <summary>
    /// Keeps the marked class or property out of the reporting.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, Inherited = true)]
    public class NotReportingExportableAttribute : Attribute
    {
    }
}
