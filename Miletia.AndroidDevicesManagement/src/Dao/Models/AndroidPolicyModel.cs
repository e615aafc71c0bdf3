/*
 * Flattens a policy for the UI: its identity and names, the owning enterprise's name, counts of
 * enrollment tokens and devices, and whether it can be deleted. It also flags whether it is the
 * current or the next policy. Every property is written to JSON under an explicit camelCase name,
 * including zero counts and false flags.
 */
using System;
using Newtonsoft.Json;
using Miletia.Dao.Models;

namespace Miletia.AndroidDevicesManagement.Dao.Models
{
    [Serializable]
    public class AndroidPolicyModel : IUiModel
    {
        [JsonProperty(PropertyName = "id")]
        public int Id { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "creationDate")]
        public DateTime CreationDate { get; set; }

        [JsonProperty(PropertyName = "displayName")]
        public string DisplayName { get; set; }

        [JsonProperty(PropertyName = "description")]
        public string Description { get; set; }

        [JsonProperty(PropertyName = "enterpriseName")]
        public string EnterpriseName { get; set; }

        [JsonProperty(PropertyName = "enrollmentTokens")]
        public long EnrollmentTokens { get; set; }

        [JsonProperty(PropertyName = "devices")]
        public long Devices { get; set; }

        [JsonProperty(PropertyName = "totalDevices")]
        public long TotalDevices { get; set; }

        [JsonProperty(PropertyName = "canBeDeleted")]
        public bool CanBeDeleted { get; set; }

        /// <summary>
        /// The C# names carry a Policy suffix, while the JSON keys are just isCurrent and isNext.
        /// </summary>
        [JsonProperty(PropertyName = "isCurrent")]
        public bool IsCurrentPolicy { get; set; }

        [JsonProperty(PropertyName = "isNext")]
        public bool IsNextPolicy { get; set; }
    }
}
