/*
 * Pairs an enterprise name with a web token value, serialized as enterpriseName and value for the
 * UI.
 */
using Newtonsoft.Json;
using Miletia.Dao.Models;

namespace Miletia.AndroidDevicesManagement.Dao.Models
{
    public class AndroidWebTokenModel : IUiModel
    {
        [JsonProperty(PropertyName = "enterpriseName")]
        public string EnterpriseName { get; set; }

        [JsonProperty(PropertyName = "value")]
        public string Value { get; set; }
    }
}
