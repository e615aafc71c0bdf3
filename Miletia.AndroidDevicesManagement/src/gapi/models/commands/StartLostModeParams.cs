/*
 * Holds the contact details shown for a start-lost-mode command. Every field except the email
 * address is a UserFacingMessage, while the email is a plain string.
 */
using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.commands
{
    [System.Serializable]
    public class StartLostModeParams
    {
        [JsonProperty(PropertyName = "lostMessage")]
        public UserFacingMessage LostMessage { get; set; }

        [JsonProperty(PropertyName = "lostPhoneNumber")]
        public UserFacingMessage LostPhoneNumber { get; set; }

        [JsonProperty(PropertyName = "lostEmailAddress")]
        public string LostEmailAddress { get; set; }

        [JsonProperty(PropertyName = "lostStreetAddress")]
        public UserFacingMessage LostStreetAddress { get; set; }

        [JsonProperty(PropertyName = "lostOrganization")]
        public UserFacingMessage LostOrganization { get; set; }
    }
}
