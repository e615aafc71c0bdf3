/*
 * Base of a criteria tree that is serialised by data contract. The KnownType attributes let
 * Criteria and Criterion travel wherever AbstractCriteria is declared.
 */
using System;
using System.Runtime.Serialization;

namespace Miletia.Manager.Common.Models.WebService
{
    [DataContract(Namespace = "http://www.vendor.example/ws")]
    [KnownType(typeof(Criteria))]
    [KnownType(typeof(Criterion))]
    public class AbstractCriteria
    {
        [DataMember]
        public virtual bool Inverse { get; set; }

        /// <summary>
        /// Creates a T through its parameterless constructor and copies only Inverse. Each subclass
        /// then copies its own fields.
        /// </summary>
        public T Clone<T>() where T : AbstractCriteria
        {
            T cloned = Activator.CreateInstance<T>();
            cloned.Inverse = Inverse;
 
            return cloned;
        }

        public virtual AbstractCriteria Clone()
        {
            return Clone<AbstractCriteria>();
        }
    }
}
