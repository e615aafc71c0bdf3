/*
 * Wraps the result of a stop-lost-mode command, read from the JSON "status" field.
 */
using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.commands
{
    [System.Serializable]
    public class StopLostModeStatus
    {
        [JsonProperty(PropertyName = "status")]
        public StopLostModeResult Result { get; set; }
    }
}
