/*
 * Wraps one payload, or a list of payloads, together with an agent identifier and a protocol
 * revision string. Every constructor runs the parameterless one, so Revision defaults to "rev-1";
 * the revision overload replaces it, so revision 3 gives "rev-3".
 */
using System;
using System.Collections.Generic;

namespace Miletia.Common.Serialization
{
    /// <summary>
    /// Wrapper permettant d'encapsuler des requtes et des rponse 
    /// en informant de la rvision du protocole
    /// </summary>
    public class Wrapper
    {
        /// <summary>
        /// Pour s'identifier ou obtenir la config
        /// </summary>
        public Guid AgentIdentifier { get; set; }

        /// <summary>
        /// Object pouvant tre de type Request ou Response
        /// </summary>
        public object Object { get; set; }

        /// <summary>
        /// Permet de tracer la version du protocole
        /// </summary>
        public string Revision { get; set; }

        public Wrapper()
        {
            Revision = "rev-1";
        }

        public Wrapper(int revision, object obj)
            : this(obj)
        {
            Revision = string.Format("rev-{0}", revision);
        }

        public Wrapper(object obj)
            : this()
        {
            Object = obj;
        }

        public void Transform2Multi()
        {
            // The current payload becomes the first element of a new WrapperMulti list.
            Object = new WrapperMulti
                     {
                         Object
                     };
        }

        /// <summary>
        /// Add and Remove cast the payload to WrapperMulti, so before Transform2Multi they throw
        /// InvalidCastException, or NullReferenceException when the payload is null.
        /// </summary>
        public void Add(object obj)
        {
            ((WrapperMulti)Object).Add(obj);
        }

        public void Remove(object obj)
        {
            ((WrapperMulti)Object).Remove(obj);
        }

        public class WrapperMulti : List<object>
        {
        }
    }
}
