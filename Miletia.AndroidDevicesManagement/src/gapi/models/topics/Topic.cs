/*
 * JSON model of a topic, carrying only its name.
 */
using System;
using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.topics
{
    [Serializable]
    public class Topic
    {
        [JsonProperty(PropertyName = "name")]
        public String Name { get; set; }
    }
}
