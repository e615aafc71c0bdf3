/*
 * Flattens an Android enterprise for the UI: its identity and names, contact info, group, device
 * and policy counts, and its enabled flag, origin, status and type. Properties marked Ignore are
 * left out of the JSON when they hold their default (null, 0, false or the enum's zero value). A
 * client must therefore treat a missing key as that default. The device counts use Include, so
 * they are always written, even as 0.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Miletia.AndroidDevicesManagement.Dao.Pocos;
using Miletia.Dao.Models;

namespace Miletia.AndroidDevicesManagement.Dao.Models
{
    [Serializable]
    public class AndroidEnterpriseModel : IUiModel
    {
        [JsonProperty(PropertyName = "id")]
        public int Id { get; set; }

        [JsonProperty(PropertyName = "identifier")]
        public Guid Identifier { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "creationDate")]
        public DateTime? CreationDate { get; set; }

        [JsonProperty(PropertyName = "displayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// A null contact object is omitted rather than written as null.
        /// </summary>
        [JsonProperty(PropertyName = "contactInfo", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public AndroidContactInfoModel AndroidContactInfo { get; set; }

        [JsonProperty(PropertyName = "groupId")]
        public int? GroupId { get; set; }

        [JsonProperty(PropertyName = "groupName")]
        public string GroupName { get; set; }

        /// <summary>
        /// A false value here is not written at all, so an absent key means false.
        /// </summary>
        [JsonProperty(PropertyName = "allowGroupChange", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool AllowGroupChange { get; set; }

        [JsonProperty(PropertyName = "enrolledDevices", DefaultValueHandling = DefaultValueHandling.Include)]
        public long EnrolledDevices { get; set; }

        [JsonProperty(PropertyName = "totalDevices", DefaultValueHandling = DefaultValueHandling.Include)]
        public long TotalDevices { get; set; }

        /// <summary>
        /// This is a count, not a list. Zero policies produce no policies key.
        /// </summary>
        [JsonProperty(PropertyName = "policies", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public long Policies { get; set; }

        [JsonProperty(PropertyName = "enabled", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool Enabled { get; set; }

        /// <summary>
        /// Origin and Status have no converter, so they are written as numbers and omitted when
        /// they equal the enum's zero value.
        /// </summary>
        [JsonProperty(PropertyName = "origin", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public EnterpriseOrigin Origin { get; set; }

        [JsonProperty(PropertyName = "status", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public EnterpriseStatus Status { get; set; }

        /// <summary>
        /// StringEnumConverter writes the enum member's name instead of its number. A zero value is
        /// still omitted because of Ignore.
        /// </summary>
        [JsonProperty(PropertyName = "type", DefaultValueHandling = DefaultValueHandling.Ignore)]
        [JsonConverter(typeof(StringEnumConverter))]
        public EnterpriseType Type { get; set; }
    }
}
