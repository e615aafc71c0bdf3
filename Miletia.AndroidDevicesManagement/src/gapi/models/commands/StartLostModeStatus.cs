/*
 * Wraps the result of a start-lost-mode command, read from the JSON "status" field.
 */
using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.commands
{
    [System.Serializable]
    public class StartLostModeStatus
    {
        [JsonProperty(PropertyName = "status")]
        public StartLostModeResult Result { get; set; }
    }
}
