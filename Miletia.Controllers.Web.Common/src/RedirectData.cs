/*
 * Json.NET payload pairing a redirect target with arbitrary data, serialized under lowercase
 * "target" and "data" keys.
 */
using Newtonsoft.Json;

namespace Miletia.Controllers.Web.Common
{
	[JsonObject]
	public class RedirectData
	{
		[JsonProperty(PropertyName = "target")]
		public string Target { get; set; }

		[JsonProperty(PropertyName = "data")]
		public object Data { get; set; }
    }
}
