/*
 * Holds one property rule of a conformity template: the property to check, the value to compare it
 * with, the comparator and unit to apply, and a link back to the owning ConformityTemplatePoco.
 */
using System;
using Miletia.Common.Conformity;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Conformity
{
    [Serializable]
    public class ConformityPropertyPoco : Entity
    {
        public virtual string Type { get; set; }
               
        public virtual ConformityValueType ValueType { get; set; }

        public virtual string Property { get; set; }

        public virtual ConformityPropertyType PropertyType { get; set; }

        public virtual string Value { get; set; }

        public virtual ConformityOperatorType Comparator { get; set; }

        public virtual ConformityUnitType UnitType { get; set; }

        public virtual ConformityTemplatePoco Template { get; set; }

        /// <summary>
        /// PropertyGroupId is a plain integer rather than an entity reference, so nothing in this
        /// class resolves it.
        /// </summary>
        public virtual int PropertyGroupId { get; set; }
    }
}
