using System;
using Newtonsoft.Json;
using Miletia.Common.PatchManagement.WindowsUpdate;

namespace Miletia.Common.Mqtt.PatchManagement
{
    /// <summary>
    /// Id and status are fixed at construction; the error fields are omitted from JSON while null.
    /// </summary>
    [Serializable]
    public class UpdateStatus
    {
        public UpdateStatus(Guid updateId, AgentUpdateStatus status) {

            this.UpdateId = updateId;
            this.Status = status;
        }

        /// <summary>
        /// Get-only properties still serialize; Newtonsoft.Json fills them on read by matching the
        /// constructor parameter names.
        /// </summary>
        [JsonProperty(PropertyName="updateId")]
        public Guid UpdateId { get;}

        [JsonProperty(PropertyName="status")]
        public AgentUpdateStatus Status { get; }

        [JsonProperty(PropertyName="error-message", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ErrorMessage { get; set; }
        
        [JsonProperty(PropertyName="error-code", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ErrorCode { get; set; }
    }
}
