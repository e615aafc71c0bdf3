/*
 * Reports whether the enterprise with the given Guid is available, as identifier and isAvailable
 * JSON fields.
 */
using System;
using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.Dao.Models
{
    public class EnterpriseAvailabilityModel
    {
        [JsonProperty(PropertyName = "identifier")]
        public Guid Identifier { get; set; }

        [JsonProperty(PropertyName = "isAvailable")]
        public bool IsAvailable { get; set; }
    }
}
