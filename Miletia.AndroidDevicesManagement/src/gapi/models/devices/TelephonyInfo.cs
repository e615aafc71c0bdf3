using System;
using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.devices
{
    /// <summary>
    /// Phone data for one SIM slot. PhoneNumber is empty for an empty slot or an eSIM.
    /// </summary>
    [Serializable]
    public class TelephonyInfo
    {
        /// <summary>
        /// Output only. Phone number for the SIM slot on phone devices. This is the number
        /// the user would dial to connect to the network on the SIM slot. Empty if the SIM
        /// slot is empty or when this is an eSIM.
        /// </summary>
        [JsonProperty(PropertyName = "phoneNumber")]
        public string PhoneNumber { get; set; }

        /// <summary>
        /// Output only. Carrier name of the SIM card. For eSIMs, this is the carrier name
        /// of the current active subscription on the eSIM.
        /// </summary>
        [JsonProperty(PropertyName = "carrierName")]
        public string CarrierName { get; set; }
    }
}
