/*
 * Abstract base for stored API keys, holding a key hash, an access count and the last activity
 * time. DeviceApiKeyPoco and UserApiKeyPoco are its declared known types.
 */
using System;
using System.Runtime.Serialization;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.WebApi
{
    [DataContract(Name = "apiKey"), Serializable]
    [KnownType(typeof(DeviceApiKeyPoco))]
    [KnownType(typeof(UserApiKeyPoco))]
    public abstract class ApiKeyPoco : Entity
    {
        /// <summary>
        /// Api Key
        /// </summary>
        public virtual string HashKey { get; set; }

        /// <summary>
        /// Access count
        /// </summary>
        public virtual long Count { get; set; }

        /// <summary>
        /// Last activity
        /// </summary>
        public virtual DateTime LastLogin { get; set; }

        protected ApiKeyPoco()
        {
            Count = 0;
            // A new key starts with no recorded activity, so LastLogin is DateTime.MinValue until
            // first use.
            LastLogin = DateTime.MinValue;
        }
    }
}
