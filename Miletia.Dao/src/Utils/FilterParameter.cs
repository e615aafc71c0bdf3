/*
 * Holds a name, a string value and an NHibernate IType as one settable record; the constructor
 * assigns all three without checks.
 */
using NHibernate.Engine;
using NHibernate.Type;
using System;

namespace Miletia.Dao.Utils
{
    public class FilterParameter
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public IType Type { get; set; }

        public FilterParameter(string name, string value, IType type)
        {
            Name = name;
            Value = value;
            Type = type;
        }
    }
}
