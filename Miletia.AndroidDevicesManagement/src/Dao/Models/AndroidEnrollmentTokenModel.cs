/*
 * Describes an enrollment token for the UI: its id, dates, description, QR code and code, its
 * enterprise and policy, and its personal-usage and one-time options.
 */
using Newtonsoft.Json;
using System;
using Miletia.Dao.Models;

namespace Miletia.AndroidDevicesManagement.Dao.Models
{
    [Serializable]
    public class AndroidEnrollmentTokenModel : IUiModel
    {
        [JsonProperty(PropertyName = "id")]
        public int Id { get; set; }

        [JsonProperty(PropertyName = "creationDate")]
        public DateTime CreationDate { get; set; }

        [JsonProperty(PropertyName = "description")]
        public string Description { get; set; }

        [JsonProperty(PropertyName = "qrCode")]
        public string QrCode { get; set; }

        [JsonProperty(PropertyName = "code")]
        public string Code { get; set; }

        [JsonProperty(PropertyName = "enterpriseName")]
        public string EnterpriseName { get; set; }

        [JsonProperty(PropertyName = "expirationDate")]
        public DateTime ExpirationDate { get; set; }

        /// <summary>
        /// Expired is recomputed on every read and is serialized with the other properties, so it
        /// reflects the moment of serialization. ExpirationDate is compared with UtcNow as is, so
        /// it is expected in UTC. For example, an expiry of 10:00 UTC read at exactly 10:00 gives
        /// true.
        /// </summary>
        [JsonProperty(PropertyName = "expired")]
        public bool Expired => ExpirationDate <= DateTime.UtcNow;

        [JsonProperty(PropertyName = "policyName")]
        public string PolicyName { get; set; }

        [JsonProperty(PropertyName = "policyId")]
        public int PolicyId { get; set; }

        /// <summary>
        /// Both options are nullable so JSON can carry null when unset, whereas the poco's
        /// OneTimeOnly is a plain bool.
        /// </summary>
        [JsonProperty(PropertyName = "allowPersonalUsage")]
        public bool? AllowPersonalUsage { get; set; }

        [JsonProperty(PropertyName = "oneTimeOnly")]
        public bool? OneTimeOnly { get; set; }
    }
}
