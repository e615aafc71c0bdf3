using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// Describes an Android OS API Level.
    /// </summary>
    [System.Obsolete]
    [System.Serializable]
    public class ApiLevelCondition
    {
        /// <summary>
        /// The minimum desired Android OS API level on the device to support the policy enforced on the device.
        /// </summary>
        [JsonProperty(PropertyName = "minApiLevel")]
        public int MinApiLevel { get; set; }
    }
}
