/*
 * Page of long-running operations, whose "operations" JSON array fills the inherited Models
 * property.
 */
using Google.Apis.Requests;
using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.operations
{
    public class OperationsList : ModelsList<Operation>
    {
        /// The operation of the page
        [JsonProperty(PropertyName = "operations")]
        protected override Operation[] Models { get; set; }
        /// <summary>
        /// Returns that same array reference, not a copy.
        /// </summary>
        public Operation[] Operations => Models;
    }
}
