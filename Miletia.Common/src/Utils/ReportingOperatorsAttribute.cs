using System;

namespace Miletia.Common.Utils
{
    /// <summary>
    /// Operators the reporting offers on the marked class or property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, Inherited = true)]
    public class ReportingOperatorsAttribute : Attribute
    {
        public ReportingOperatorsAttribute(params string[] operators)
        {
            this.Operators = operators;
        }

        public string[] Operators { get; }
    }
}
