/*
 * Wraps the enrollment token endpoints of the Android Management API with get, create, list and
 * delete, built on the Connector HTTP helpers. Names and parents are checked against the expected
 * resource formats before any request is made, and failures are logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Miletia.AndroidDevicesManagement.gapi.models.enrollment_tokens;
using Miletia.AndroidDevicesManagement.Models;
using Miletia.Common.Logging;
using System.Net;
using Google;

namespace Miletia.AndroidDevicesManagement.gapi.connectors
{
	internal class EnrollmentTokensConnector
		: Connector
	{
		private static string BASE_URL => AndroidConstants.ManagementApiBaseUrl;

		private readonly ILogger _logger;

		public EnrollmentTokensConnector(IProject project) 
			: base(project)
		{
			this._logger = Logger.GetLogger(this, AndroidConstants.ANDROID_LOGGER_NAME);
		}

		/// <summary>
		/// Gets an enrollment token.
		/// </summary>
		/// <param name="name">The name of the enrollment token.</param>
		/// <returns>An EnrollmentToken.</returns>
		public EnrollmentToken Get(string name)
		{
			if (string.IsNullOrWhiteSpace(name)) throw new ArgumentNullException(nameof(name));
			if (!name.IsValidEnrollmentTokenName()) throw new ArgumentException("The name of the enrollment token does not match to the expected format: 'enterprises/{enterpriseId}/enrollmentTokens/{enrollmentTokenId}");

			this._logger.Debug($"Getting enrollment token '{name}'.");

			try
			{
				return this.Get<EnrollmentToken>($"{BASE_URL}/{name}");
			}
			catch (GoogleApiException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound)
			{
				// A missing token comes back as null rather than as an exception; any other
				// failure is logged and rethrown.
				this._logger.Info($"The enrollment token '{name}' does not exists.");
				return null;
			}
			catch (Exception ex)
			{
				this._logger.Error($"An error occurred while getting the enrollment token '{name}'.", ex);
				throw;
			}
		}

		/// <summary>
		/// The token is serialized as the JSON body and posted to the parent's enrollmentTokens
		/// collection; the result is the server's reply as deserialized by the base class, which is
		/// null if that reply does not parse.
		/// </summary>
		public virtual EnrollmentToken Create(string parent, EnrollmentToken enrollmentToken)
		{
			if (string.IsNullOrWhiteSpace(parent)) throw new ArgumentNullException(nameof(parent));
			if (enrollmentToken == null) throw new ArgumentNullException(nameof(enrollmentToken));
			if (!parent.IsValidEnterpriseName()) throw new ArgumentException("parent is not a valid enterprise name");
			this._logger.Debug($"Creating enrollment token for enterprise '{parent}'");

			try
			{
				var content = new StringContent(JsonConvert.SerializeObject(enrollmentToken), Encoding.UTF8, "application/json");
				return this.Post<EnrollmentToken>($"{BASE_URL}/{parent}/enrollmentTokens", null, content);
			}
			catch (Exception ex)
			{
				this._logger.Error($"An error occurs while creating an enrollment token.", ex);
				throw;
			}
		}

		public virtual EnrollmentTokensList List(string parent, int? pageSize = null, string pageToken = null)
		{
			if (string.IsNullOrWhiteSpace(parent)) throw new ArgumentNullException(nameof(parent));
			if (!parent.IsValidEnterpriseName()) throw new ArgumentException("parent is not a valid enterprise name");
			this._logger.Debug($"Lists the enrollment tokens in enterprise '{parent}'");

			// Both keys are present even when their values are null; passing a page token from an
			// earlier list reply asks the server for the following page.
			var parameters = new Dictionary<string, object>
				{
					{ "pageSize", pageSize },
					{ "pageToken", pageToken }
				};

			try
			{
				return this.Get<EnrollmentTokensList>($"{BASE_URL}/{parent}/enrollmentTokens", parameters);
			}
			catch (Exception ex)
			{
				var msg = $"An error occurred while listing the enrollment tokens in enterprise '{parent}.";
				this._logger.Error(msg, ex);
				throw;
			}
		}

		public virtual bool Delete(string name)
		{
			if (string.IsNullOrWhiteSpace(name)) throw new ArgumentNullException(nameof(name));
			if (!name.IsValidEnrollmentTokenName()) throw new ArgumentException("name is not a valid enrollment token name");

			this._logger.Debug($"Deleting enrollment token '{name}'");

			try
			{
				// Same rule as device deletion: true only for an empty JSON object reply. A 404 is
				// not caught here, so deleting a missing token throws a GoogleApiException after
				// it is logged.
				var result = this.Delete<object>($"{BASE_URL}/{name}") as JObject;

				return result != null && result.Count == 0;
			}
			catch (Exception ex)
			{
				this._logger.Error($"An error occurred while deleting the enrollment token '{name}'.", ex);
				throw;
			}
		}
	}
}
