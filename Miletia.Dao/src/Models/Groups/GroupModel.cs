/*
 * Serializable group node with Id, Name and Type; Ancestry and Children nest further GroupModel
 * arrays and are left out of JSON when null, while Count is nullable and Size is not.
 */
using System;
using Newtonsoft.Json;
using Miletia.Manager.Common.Domain.Groups;


namespace Miletia.Dao.Models.Groups
{
    [Serializable]
    public class GroupModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public GroupType Type { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public GroupModel[] Ancestry { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public GroupModel[] Children { get; set; }

        public int? Count { get; set; }

        public int Size { get; set; }
    }
}
