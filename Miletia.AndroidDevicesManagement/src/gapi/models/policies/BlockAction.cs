using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// A compliance rule action which will block access to corporate apps and data on a device that fails to meet
    /// policy requirements after a predefined amount of time.
    /// </summary>
    [System.Serializable]
    public class BlockAction
    {
        /// <summary>
        /// Number of days the policy is non-compliant before the device or work profile is blocked. To block access immediately,
        /// set to 0.
        /// </summary>
        [JsonProperty(PropertyName = "blockAfterDays")]
        public int BlockAfterDays { get; set; }
        /// <summary>
        /// Scope of block action on device.
        /// </summary>
        [JsonProperty(PropertyName = "blockScope")]
        public BlockScope BlockScope { get; set; }
    }
}
