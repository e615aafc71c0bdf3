/*
 * Wraps computer details under an "input" key for JSON serialization.
 */
using Newtonsoft.Json;
using System;

namespace Miletia.Glpi.Models
{
    [Serializable]
    public class GlpiComputerModel
    {
        [JsonProperty("input")]
        public GlpiComputerInfosModel Input { get; set; }
    }
}
