/*
 * Json.NET-serializable pair of an error message and a localization key.
 */
using Newtonsoft.Json;

namespace Miletia.Controllers.Web.Common
{
    [JsonObject]
    public class ExceptionResult
    {
        public string Message { get; set; }
        public string LocalizationKey { get; set; }
    }
}
