/*
 * Wraps one HttpWebRequest for calling a JSON API. The constructor fixes the URL, headers, timeout
 * and auth. One verb method (Head, Get, Create, Update/Send, Delete) then sets the HTTP method and
 * may write a serialized body, and ReadResponse<T> sends the request and turns the outcome into a
 * Response. Each verb adds its default accepted status codes to those the caller passes, and that
 * set decides success. Error replies are read as ApiError JSON; WebExceptions with no response,
 * 401 or 503 are rethrown, as are other exceptions after logging. An HttpWebRequest can be sent
 * only once, so call a single verb per instance.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net;
using System.Text;
using Miletia.Common.Logging;
using Miletia.Common.Utils;

namespace Miletia.Common.Api
{
    public sealed class Request
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Used only for outgoing bodies; TypeNameHandling.All embeds type names in the serialized
        /// JSON.
        /// </summary>
        private readonly JsonSerializerSettings _settings;
        private readonly HttpWebRequest _webRequest;
        /// <summary>
        /// Default settings for reading replies, unlike the type-named settings used for outgoing
        /// bodies.
        /// </summary>
        private readonly JsonSerializerSettings _readSettings = new JsonSerializerSettings();

        /// <summary>
        /// Initializes a new api http web request
        /// </summary>
        /// <exception cref="UriFormatException">When the URI is not recognize as valid</exception>
        public Request(string url, WebProxy webProxy, string basicAuth = null, TimeSpan timeout = default(TimeSpan))
        {
            // Only absolute URLs are accepted; a relative or malformed one throws before anything
            // is logged or built.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            {
                throw new UriFormatException("Unable to create an uri from " + url);
            }

            // A zero or omitted timeout becomes 30 seconds; the value is later cast to whole
            // milliseconds, so 1.5 s gives 1500.
            if (timeout == default(TimeSpan))
            {
                timeout = TimeSpan.FromSeconds(30);
            }

            this._logger = Logger.GetLogger(this);
            this._logger.Debug("Create request « " + url + " »");
            this._settings = new JsonSerializerSettings()
            {
                TypeNameHandling = TypeNameHandling.All
            };

            this._webRequest = NetworkTools.CreateWebRequest(uri.ToString(), webProxy);
            this._webRequest.ContentType = "application/json";
            this._webRequest.Timeout = (int)timeout.TotalMilliseconds;
            // Each request opens a fresh connection and bypasses any cache, and the server
            // receives the current culture name as Accept-Language.
            this._webRequest.KeepAlive = false;
            this._webRequest.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            this._webRequest.Headers["Accept-Language"] = System.Globalization.CultureInfo.CurrentCulture.Name;

            if (!string.IsNullOrWhiteSpace(basicAuth))
            {
                // basicAuth is inserted verbatim after "Basic "; no encoding is applied here.
                this._webRequest.Headers["Authorization"] = "Basic " + basicAuth;
            }

            // Sends the body together with the headers instead of waiting for a 100-continue
            // reply.
            this._webRequest.ServicePoint.Expect100Continue = false;
        }

        /// <summary>
        /// Writes the request body. A null model sends no body; a string is taken as ready-made
        /// JSON and sent unchanged, and anything else is serialized with type names. ContentLength
        /// is the UTF-8 byte count, set before the stream is opened because it cannot change
        /// afterwards; for example "é" counts 2 bytes. Failures are logged and rethrown.
        /// </summary>
        private void AddModelToRequest<T>(in T model)
        {
            if (model != null)
            {
                try
                {
                    var modelAsString = model as string;

                    if (modelAsString == null)
                    {
                        this._logger.Debug($"Add model {typeof(T).Name} to request « {this._webRequest.RequestUri} »");
                        modelAsString = JsonConvert.SerializeObject(model, this._settings);
                    }
                    else
                    {
                        this._logger.Debug($"Add json to request « {this._webRequest.RequestUri} »");
                    }

                    var modelUTF8 = Encoding.UTF8.GetBytes(modelAsString);

                    this._webRequest.ContentLength = modelUTF8.Length;

                    using (var stream = this._webRequest.GetRequestStream())
                    {
                        stream.Write(modelUTF8, 0, modelUTF8.Length);
                    }
                }
                catch (Exception ex)
                {
                    this._logger.Error("An error occurred while adding model into API request", ex);

                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the body as text, or null when ContentLength is 0, the stream is missing or the
        /// text is empty, so callers test only for null; an unknown length (-1) still reads the
        /// stream.
        /// </summary>
        private string ReadResponse(HttpWebResponse response)
        {
            if (response == null)
            {
                throw new ArgumentNullException(nameof(response));
            }

            if (response.ContentLength == 0)
            {
                return null;
            }

            using (var stream = response.GetResponseStream())
            {
                if (stream == null)
                {
                    return null;
                }

                using (var reader = new System.IO.StreamReader(stream))
                {
                    var text = reader.ReadToEnd();
                    return string.IsNullOrEmpty(text) ? null : text;
                }
            }
        }

        /// <summary>
        /// Sends the request and maps every outcome to a T. For a constructed generic T such as
        /// Response&lt;X&gt;, a non-empty body of a reply returned without exception is passed to
        /// ApiRequestHelper.CreateResponse as content; otherwise a body-less response is built
        /// whose success depends on the accepted codes.
        /// </summary>
        private T ReadResponse<T>(params HttpStatusCode[] acceptedStatusCodes)
            where T : Response
        {
            T response = default(T);

            try
            {
                this._logger.Debug($"Processing {this._webRequest.Method} request « {this._webRequest.RequestUri} »");

                // GetResponse actually sends the request; HttpWebRequest throws WebException for
                // error statuses, which the catch below turns into responses.
                using (var httpResponse = (HttpWebResponse)this._webRequest.GetResponse())
                {
                    if (typeof(T).IsConstructedGenericType == true)
                    {
                        var content = this.ReadResponse(httpResponse);

                        if (content != null)
                        {
                            response = ApiRequestHelper.CreateResponse<T>(httpResponse.StatusCode, content, this._readSettings);
                        }
                    }

                    // Reached for non-generic T or an empty body. Here a null accepted-code list
                    // counts as success, while in the catch below it counts as failure; for
                    // example Delete answered with 202 gives success false, since 202 is not in
                    // {OK, NoContent}.
                    if (response == null)
                    {
                        var success = acceptedStatusCodes == null
                            || acceptedStatusCodes.Contains(httpResponse.StatusCode);
                        response = ApiRequestHelper.CreateResponse<T>(httpResponse.StatusCode, success, null);
                    }
                }
            }
            catch (WebException we)
            {
                var httpResponse = we.Response as HttpWebResponse;

                // No HTTP response (timeout, connection or DNS failure), 401 and 503 are rethrown
                // to the caller; this rethrow skips the general catch below, so these are not
                // logged here.
                if (httpResponse == null ||
                    httpResponse.StatusCode == HttpStatusCode.Unauthorized ||
                    httpResponse.StatusCode == HttpStatusCode.ServiceUnavailable)
                {
                    throw;
                }

                // The error response is disposed once its body has been read.
                using ((httpResponse))
                {
                    // An error status still counts as success when the caller listed it; for
                    // example Get(HttpStatusCode.NotFound) makes a 404 a successful response.
                    var success = acceptedStatusCodes != null
                        && acceptedStatusCodes.Contains(httpResponse.StatusCode);
                    var content = this.ReadResponse(httpResponse);

                    if (content != null)
                    {
                        try
                        {
                            // The error body is read as ApiError JSON; if parsing or building
                            // fails, a warning is logged and the fallback below builds the
                            // response instead.
                            IApiError apiError = JsonConvert.DeserializeObject<ApiError>(content, this._readSettings);
                            response = ApiRequestHelper.CreateResponse<T>(httpResponse.StatusCode, success, apiError);
                        }
                        catch (Exception ex)
                        {
                            this._logger.Warn("Unable to process web exception content", ex);
                        }
                    }

                    // Fallback for an empty or unusable body: a failing status gets an ApiError
                    // whose message is the trimmed HTTP status description, and an accepted one
                    // gets no error.
                    if (response == null)
                    {
                        IApiError apiError = null;

                        if (success == false)
                        {
                            apiError = new ApiError()
                            {
                                Message = httpResponse.StatusDescription.Trim() ?? ""
                            };
                        }

                        response = ApiRequestHelper.CreateResponse<T>(httpResponse.StatusCode, success, apiError);
                    }
                }
            }
            catch (Exception ex)
            {
                this._logger.Error("An error occurred while processing API request", ex);

                throw;
            }

            // When the response reports an error it is logged, and the caller still receives the
            // response.
            if (response.IsError)
            {
                this.LogError(response.Error);
            }

            return response;
        }

        /// <summary>
        /// Logs the message, adding the stack trace on a new line only when it is non-blank; a null
        /// error logs nothing.
        /// </summary>
        private void LogError(IApiError error)
        {
            if (error != null)
            {
                var stackTrace = !string.IsNullOrWhiteSpace(error.StackTrace)
                    ? Environment.NewLine + error.StackTrace
                    : "";

                this._logger.Error(
                    $"API Error on request {this._webRequest.RequestUri}: {error.Message}{stackTrace}");
            }
        }

        public Response Head(params HttpStatusCode[] allowedStatusCodes)
        {
            // Union puts the default code first and drops duplicates, so Head(NoContent, OK) gives
            // {NoContent, OK}. The result is untyped, so no body is parsed.
            allowedStatusCodes = (new HttpStatusCode[] { HttpStatusCode.NoContent }).Union(allowedStatusCodes).ToArray();

            this._webRequest.Method = "HEAD";

            return this.ReadResponse<Response>(allowedStatusCodes);
        }

        public Response<T> Get<T>(params HttpStatusCode[] allowedStatusCodes)
        {
            // The typed Response<T> makes ReadResponse parse the body; OK is always accepted.
            allowedStatusCodes = (new HttpStatusCode[] { HttpStatusCode.OK }).Union(allowedStatusCodes).ToArray();

            this._webRequest.Method = "GET";

            return this.ReadResponse<Response<T>>(allowedStatusCodes);
        }

        /// <summary>
        /// POST whose reply body is not parsed, with 200 and 201 accepted by default; the method is
        /// set before AddModelToRequest opens the request stream.
        /// </summary>
        public Response Create<T>(in T model, params HttpStatusCode[] allowedStatusCodes)
        {
            allowedStatusCodes = (new HttpStatusCode[] { HttpStatusCode.OK, HttpStatusCode.Created }).Union(allowedStatusCodes).ToArray();

            this._webRequest.Method = "POST";
            this.AddModelToRequest(in model);

            return this.ReadResponse<Response>(allowedStatusCodes);
        }

        /// <summary>
        /// POST whose reply is parsed into Response&lt;T&gt;; TU is the type of the model sent and
        /// must be an IApiModel.
        /// </summary>
        public Response<T> Create<T, TU>(in TU model, params HttpStatusCode[] allowedStatusCodes)
            where TU : IApiModel
        {
            allowedStatusCodes = (new HttpStatusCode[] { HttpStatusCode.OK, HttpStatusCode.Created }).Union(allowedStatusCodes).ToArray();

            this._webRequest.Method = "POST";
            this.AddModelToRequest(in model);

            return this.ReadResponse<Response<T>>(allowedStatusCodes);
        }

        /// <summary>
        /// PUT restricted to IApiModel models; it behaves exactly as Send.
        /// </summary>
        public Response Update<T>(in T model, params HttpStatusCode[] allowedStatusCodes)
            where T : IApiModel
        {
            return this.Send(in model, allowedStatusCodes);
        }

        /// <summary>
        /// PUT with any model, including a raw JSON string; 200 and 204 are accepted by default.
        /// </summary>
        public Response Send<T>(in T model, params HttpStatusCode[] allowedStatusCodes)
        {
            allowedStatusCodes = (new HttpStatusCode[] { HttpStatusCode.OK, HttpStatusCode.NoContent }).Union(allowedStatusCodes).ToArray();

            this._webRequest.Method = "PUT";
            this.AddModelToRequest(in model);

            return this.ReadResponse<Response>(allowedStatusCodes);
        }

        /// <summary>
        /// DELETE without a body; 200 and 204 are accepted by default.
        /// </summary>
        public Response Delete(params HttpStatusCode[] allowedStatusCodes)
        {
            allowedStatusCodes = (new HttpStatusCode[] { HttpStatusCode.OK, HttpStatusCode.NoContent }).Union(allowedStatusCodes).ToArray();

            this._webRequest.Method = "DELETE";

            return this.ReadResponse<Response>(allowedStatusCodes);
        }
    }
}
