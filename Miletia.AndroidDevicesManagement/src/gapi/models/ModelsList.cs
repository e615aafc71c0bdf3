/*
 * Base for paged list responses: it holds the token for the next page, and each subclass supplies
 * the item array and its JSON name through Models.
 */
using System;
using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models
{
    [Serializable]
    public abstract class ModelsList<T>
    {
        [JsonProperty(PropertyName = "nextPageToken")]
        public String NextPageToken { get; set; }

        protected abstract T[] Models { get; set; }
    }
}
