/*
 * An API key tied to a device agent through its Guid AgentIdentifier.
 */
using System;
using System.Runtime.Serialization;

namespace Miletia.Manager.Common.Domain.WebApi
{
    [DataContract(Name = "deviceApiKey"), Serializable]
    public class DeviceApiKeyPoco : ApiKeyPoco
    {
        public virtual Guid AgentIdentifier { get; set; }
    }
}
