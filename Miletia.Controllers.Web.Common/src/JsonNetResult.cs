/*
 * Serializes Data with Json.NET and sends it with a chosen HTTP status code. The constructors
 * chain to a private one that allows GET, stores the formatting and selects ISO date output. The
 * public constructors add data and a status, which defaults to 200 OK. ExecuteResult writes the
 * status, content type and encoding, then streams Data straight into the response output unless
 * Data is null.
 */
using Newtonsoft.Json;
using System;
using System.Net;
using System.Web.Mvc;

namespace Miletia.Controllers.Web.Common
{
    public class JsonNetResult : JsonResult
    {
        public JsonSerializerSettings SerializerSettings { get; set; }
        public Formatting Formatting { get; set; }
        public HttpStatusCode StatusCode { get; set; }

        internal JsonNetResult() : this(Formatting.None) { }

        public JsonNetResult(object data, Formatting formatting = Formatting.None) : this(HttpStatusCode.OK, data, formatting) { }

        public JsonNetResult(HttpStatusCode statusCode, object data = null, Formatting formatting = Formatting.None) : this(formatting)
        {
            Data = data;
            StatusCode = statusCode;
        }

        private JsonNetResult(Formatting formatting)
        {
            // GET is allowed by default, so the DenyGet check in ExecuteResult only throws if a
            // caller later sets DenyGet.
            JsonRequestBehavior = JsonRequestBehavior.AllowGet;
            Formatting = formatting;
            SerializerSettings = new JsonSerializerSettings { DateFormatHandling = DateFormatHandling.IsoDateFormat };
        }

        public override void ExecuteResult(ControllerContext context)
        {
            if (context == null) throw new ArgumentNullException("context");
            if (JsonRequestBehavior == JsonRequestBehavior.DenyGet && string.Equals(context.HttpContext.Request.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("JSON GET is not allowed");

            var response = context.HttpContext.Response;
            response.StatusCode = (int)StatusCode;
            response.ContentType = string.IsNullOrEmpty(ContentType) ? "application/json" : ContentType;
            if (ContentEncoding != null)
                response.ContentEncoding = ContentEncoding;

            // A null Data still sends the status and headers but an empty body, e.g. new
            // JsonNetResult(HttpStatusCode.NoContent).
            if (Data == null) return;
            // Writes straight into response.Output; Flush pushes buffered text out before the
            // writer is disposed.
            using (var writer = new JsonTextWriter(response.Output) { Formatting = Formatting })
            {
                var serializer = JsonSerializer.Create(SerializerSettings);
                serializer.Serialize(writer, Data);
                writer.Flush();
            }
        }
    }
}
