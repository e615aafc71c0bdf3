/*
 * Provides the shared HTTP plumbing for the REST connectors. Each verb helper builds the request
 * URI from a URL plus query parameters, creates a fresh HttpClient with a bearer token from the
 * project's credential, sends the request and passes the response task to ExecuteRequest.
 * ExecuteRequest and ProcessHttpResponseMessage turn a success response into a deserialized T, or
 * an error response into a thrown GoogleApiException carrying the HTTP status and any parsed error
 * code and message. Every stage blocks on its task, and each AggregateException is unwrapped so
 * callers see the inner exception.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Requests;
using Newtonsoft.Json;
using Miletia.AndroidDevicesManagement.Models;
using Miletia.AndroidDevicesManagement.gapi.models.errors;
using Miletia.Common.Logging;
using Miletia.Common.Utils;

namespace Miletia.AndroidDevicesManagement.gapi.connectors
{
	internal abstract class Connector
	{
		private readonly ILogger _logger;
		private readonly IProject _project;

		/// <summary>
		/// Read from the project on each access rather than cached, so each new client takes the
		/// credential the project holds at that moment.
		/// </summary>
		private ICredential _credential
		{
			get
			{
				return this._project.Credential;
			}
		}

		protected string ProjectId
		{
			get
			{
				return this._project.Identifier;
			}
		}

		protected Connector(IProject project)
		{
			if (project == null) throw new ArgumentNullException(nameof(project));

			this._project = project;
			this._logger = Logger.GetLogger(this, AndroidConstants.ANDROID_LOGGER_NAME);
		}

		/// <summary>
		/// ExecuteRequest blocks until the response has been processed, so the using block disposes
		/// the client only after the request has finished; the same holds for the other verb
		/// helpers.
		/// </summary>
		protected T Put<T>(string url, IDictionary<string, object> parameters = null, HttpContent content = null)
		{
			if (string.IsNullOrWhiteSpace(url)) throw new ArgumentNullException(nameof(url));

			var requestUri = new UriBuilder(url).AddQueryParameters(parameters).Uri;
			using (var httpClient = this.CreateHttpClientWithAuthorization())
			{
				var task = httpClient.PutAsync(requestUri, content);
				var log = $"PUT request: {requestUri}";

				return ExecuteRequest<T>(task, log);
			}
		}

		protected T Post<T>(string url, IDictionary<string, object> parameters = null, HttpContent content = null)
		{
			if (string.IsNullOrWhiteSpace(url)) throw new ArgumentNullException(nameof(url));

			var requestUri = new UriBuilder(url).AddQueryParameters(parameters).Uri;
			using (var httpClient = this.CreateHttpClientWithAuthorization())
			{
				var task = httpClient.PostAsync(requestUri, content);
				var log = $"POST request: {requestUri}";

				return ExecuteRequest<T>(task, log);
			}
		}

		protected T Delete<T>(string url, IDictionary<string, object> parameters = null)
		{
			if (string.IsNullOrWhiteSpace(url)) throw new ArgumentNullException(nameof(url));

			var requestUri = new UriBuilder(url).AddQueryParameters(parameters).Uri;
			using (var httpClient = this.CreateHttpClientWithAuthorization())
			{
				var task = httpClient.DeleteAsync(requestUri);
				var log = $"DELETE request: {requestUri}";

				return ExecuteRequest<T>(task, log);
			}
		}

		/// <summary>
		/// Runs once per request, so every call fetches a token and builds a new client; neither is
		/// reused across calls.
		/// </summary>
		private HttpClient CreateHttpClientWithAuthorization()
		{
			Utils.EnsureSecurityProtocol(System.Net.SecurityProtocolType.Tls12);
			var getAccessTokenTask = this._credential.GetAccessTokenForRequestAsync();
			var log = $"Get access token using credential.";
			// If the token fetch faults, this continuation logs the inner error and the
			// OnlyOnRanToCompletion continuation below is canceled, so the exception the caller
			// receives from Wait is that cancellation, and the token error itself appears only in
			// this log.
			getAccessTokenTask.ContinueWith(t => this._logger.Error($"[FAILURE] {log}", t.Exception?.InnerException), TaskContinuationOptions.OnlyOnFaulted);
			var createHttpClientTask = getAccessTokenTask.ContinueWith(t =>
			{
				this._logger.Debug($"[SUCCESS] {log}");

				var httpClient = new HttpClient();
				httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", t.Result);

				return httpClient;
			},
			TaskContinuationOptions.OnlyOnRanToCompletion);

			try
			{
				createHttpClientTask.Wait();
			}
			catch (AggregateException ex)
			{
				// Unwraps the AggregateException from Wait so callers can catch the specific
				// exception type; the same pattern recurs in each blocking method below.
				throw ex.InnerException ?? ex;
			}

			return createHttpClientTask.Result;
		}

		/// <summary>
		/// Reads the body as a string in both branches; a success status deserializes it into T,
		/// any other status turns it into a GoogleApiException that this method throws instead of
		/// returning.
		/// </summary>
		private T ProcessHttpResponseMessage<T>(HttpResponseMessage httpResponseMessage)
		{
			var readContentTask = httpResponseMessage.Content.ReadAsStringAsync();
			var log = $"Read the content of the received response";
			readContentTask.ContinueWith(t => this._logger.Error($"[FAILURE] {log}", t.Exception?.InnerException), TaskContinuationOptions.OnlyOnFaulted);

			if (httpResponseMessage.IsSuccessStatusCode)
			{
				var processHttpResponseTask = readContentTask.ContinueWith(t =>
				{
					this._logger.Debug($"[SUCCESS] {log}");

					T result;
					// A body that does not parse as T yields default(T) rather than an error, so
					// callers can receive null on a success status.
					if (!this.IsJson(t.Result, out result))
						return default(T);

					return result;
				},
				TaskContinuationOptions.OnlyOnRanToCompletion);
				
				try
				{
					processHttpResponseTask.Wait();
				}
				catch (AggregateException ex)
				{
					throw ex.InnerException ?? ex;
				}

				return processHttpResponseTask.Result;
			}

			var processHttpResponseWithErrorTask = readContentTask.ContinueWith(t => {
					this._logger.Debug($"[SUCCESS] {log}");

					// The raw body is always kept in ErrorResponseContent, so even a non-JSON
					// error page reaches the caller.
					var googleRequestError = new RequestError { ErrorResponseContent = t.Result };

					ApiErrorResult rawErrorResult;
					// Code and Message are filled only when the body parses and contains an error
					// object; otherwise they keep their defaults.
					if (this.IsJson(t.Result, out rawErrorResult) && rawErrorResult?.Error != null)
					{
						googleRequestError.Code = rawErrorResult.Error.Code;
						googleRequestError.Message = rawErrorResult.Error.Message;
					}

					// The exception is returned from the continuation and thrown below, so it
					// reaches the caller directly instead of inside an AggregateException.
					return new GoogleApiException(AndroidConstants.ANDROID_MANAGEMENT_SERVICE_NAME)
					{
						HttpStatusCode = httpResponseMessage.StatusCode,
						Error = googleRequestError
					};
				},
				TaskContinuationOptions.OnlyOnRanToCompletion);

			try
			{
				processHttpResponseWithErrorTask.Wait();
			}
			catch (AggregateException ex)
			{
				throw ex.InnerException ?? ex;
			}

			throw processHttpResponseWithErrorTask.Result;
		}

		private bool IsJson<T>(string content, out T result)
		{
			try
			{
				result = JsonConvert.DeserializeObject<T>(content);
				return true;
			}
			catch
			{
				result = default(T);
				return false;
			}
		}

		protected T Get<T>(string url, IDictionary<string, object> parameters = null)
		{
			if (string.IsNullOrWhiteSpace(url)) throw new ArgumentNullException(nameof(url));

			var requestUri = new UriBuilder(url).AddQueryParameters(parameters).Uri;
			using (var httpClient = this.CreateHttpClientWithAuthorization())
			{
				var task = httpClient.GetAsync(requestUri);
				var log = $"GET request: {requestUri}";

				return ExecuteRequest<T>(task, log);
			}
		}

		private T ExecuteRequest<T>(Task<HttpResponseMessage> task, string log)
		{
			task.ContinueWith(t => 
					this._logger.Error($"[FAILURE] {log}", t.Exception?.InnerException), TaskContinuationOptions.OnlyOnFaulted);

			var process = task.ContinueWith(t =>
			{
				this._logger.Debug($"[SUCCESS] {log}");
				// Disposes the response once ProcessHttpResponseMessage has read it, including
				// when that method throws.
				using (var response = t.Result)
					return this.ProcessHttpResponseMessage<T>(response);
			},
			TaskContinuationOptions.OnlyOnRanToCompletion);

			try
			{
				process.Wait();
			}
			catch (AggregateException ex)
			{
				throw ex.InnerException ?? ex;
			}

			return process.Result;
		}

		protected T Patch<T>(string url, IDictionary<string, object> parameters = null, HttpContent content = null)
		{
			if (string.IsNullOrWhiteSpace(url)) throw new ArgumentNullException(nameof(url));

			var requestUri = new UriBuilder(url).AddQueryParameters(parameters).Uri;
			using (var httpClient = this.CreateHttpClientWithAuthorization())
			{
				var task = httpClient.PatchAsync(requestUri, content);
				var log = $"PATCH request: {requestUri}";

				return ExecuteRequest<T>(task, log);
			}
		}
	}
}
