/*
 * Attribute that supplies the type name ListConverter writes for lists of the marked element type.
 */
using System;

namespace Miletia.Common.Serialization
{
    public class StandardTypeAttribute : Attribute
    {
        public string Name { get; private set; }

        public StandardTypeAttribute(string standardType)
        {
            this.Name = standardType;
        }
    }
}
