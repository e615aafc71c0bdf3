/*
 * An API key tied to a user by login string; it adds only that field to ApiKeyPoco.
 */
using System;
using System.Runtime.Serialization;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.WebApi
{
    [DataContract(Name = "userApiKey"), Serializable]
    public class UserApiKeyPoco : ApiKeyPoco
    {
        /// <summary>
        /// User login
        /// </summary>
        public virtual String Login { get; set; }
    }
}
