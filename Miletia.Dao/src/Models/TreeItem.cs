/*
 * JSON shape of a tree node: TreeItem wraps an ItemDetail under "data", optional attributes under
 * "attr", a state, and child nodes, with null attributes, icons and children left out of the
 * output. Because TreeAttributes is a string-keyed dictionary, each entry, including "id",
 * serializes as its own key.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Miletia.Common.Api;

namespace Miletia.Dao.Models
{
    [Serializable]
    public class TreeItem : IApiModel
    {
        [JsonProperty("data")]
        public ItemDetail Detail { get; set; }
        
        [JsonProperty("attr", NullValueHandling = NullValueHandling.Ignore)]
        public TreeAttributes Attributes { get; set; }
        
        [JsonProperty("state")]
        public ItemState State { get; set; }
        
        [JsonProperty("children", NullValueHandling = NullValueHandling.Ignore)]
        public TreeItem[] Children { get; set; }
    }

    [Serializable]
    public class ItemDetail
    {
        [JsonProperty("title")]
        public string Title { get; set; }
        
        [JsonProperty("attr", NullValueHandling = NullValueHandling.Ignore)]
        public TreeAttributes Attributes { get; set; }
        
        [JsonProperty("icon", NullValueHandling = NullValueHandling.Ignore)]
        public string Icon { get; set; }
    }

    public class TreeAttributes : Dictionary<string, object>
    {
        public object Id
        {
            // Reading Id before any "id" entry exists throws KeyNotFoundException, since the
            // indexer is used directly.
            get => this["id"];

            set
            {
                // Updates an existing "id" entry or adds a new one, so setting Id more than once
                // never raises a duplicate-key error.
                if (ContainsKey("id"))
                {
                    this["id"] = value;
                }
                else
                {
                    Add("id", value);
                }
            }
        }
    }
}
