using System;
using Miletia.Common;
using Miletia.Common.Agent;
using Miletia.Common.Api;
using Miletia.Common.Logging;
using Miletia.Common.PatchManagement;
using Miletia.Web.Api.Models.PatchManagement;
using Miletia.Web.Api.Models.PatchManagement.WindowsUpdate;

namespace Miletia.PatchManagement
{
	/// <summary>Вспомогательный класс для взаимодействия с API.</summary>
	public class ApiHelper
	{
		private readonly IAgentService _agentService;
		private readonly IApiRequestHelper _helper;
		private readonly ILogger _logger;

		public ApiHelper(IAgentService agentService, IApiRequestHelper apiRequestHelper)
		{
			_logger = Logger.GetLogger(this);
			_agentService = agentService;
			_helper = apiRequestHelper;
		}

		/// <summary>
		/// Every public call runs through this wait, so a server that stays unreachable surfaces as
		/// a PatchManagementException before any request is built; callers that catch exceptions
		/// turn that into false, an empty array or a rethrow.
		/// </summary>
		private T WaitApiAvailable<T>(Func<T> callback)
		{
			// Passes a five-minute span and 60 to the agent service; how these two values combine
			// is decided there, not here.
			if (!_agentService.WaitApiAvailable(_helper, TimeSpan.FromMinutes(5), 60))
				throw new PatchManagementException(50331699u);

			return callback();
		}

		/// <summary>Getting the current settings of patch management.</summary>
		/// <returns>
		/// Current organization settings in case if the requested information has been
		/// received successfully, <see langword="null" /> either.
		/// </returns>
		/// <exception cref="PatchManagementException" />
		public virtual PatchManagementSettings GetSettings()
		{
			// No try block here, so an unreachable server reaches the caller as an exception,
			// while a failed response only yields null.
			return WaitApiAvailable(() =>
			{
				var response = _helper.CreateRequest("/patch-management/settings")
					.Get<PatchManagementSettings>();
				if (response.IsError)
					return null;

				return response.Model;
			});
		}

		/// <summary>Sending information about the last time the updates were searched.</summary>
		/// <param name="windowsUpdateInfo">
		/// Information about the last update search.
		/// </param>
		/// <returns>
		/// <see langword="true" />, if the information has been successfully sent to the API,
		/// <see langword="false" /> otherwise.
		/// </returns>
		public virtual bool SendWindowsUpdateInfo(WindowsUpdateInfo windowsUpdateInfo)
		{
			try
			{
				return WaitApiAvailable(() =>
				{
					var response = _helper.CreateRequest("/patch-management/windows-update/info")
						.Update(ref windowsUpdateInfo);

					return !response.IsError;
				});
			}
			catch (Exception ex)
			{
				_logger.Warn(ex);
				return false;
			}
		}

		/// <summary>
		/// Sends the delta in parts of at most 500 entries and stops at the first part the server
		/// rejects.
		/// </summary>
		internal bool UpdateHistory(HistoryDeltaExtended delta)
		{
			try
			{
				return WaitApiAvailable(() =>
				{
					var result = true;
					var maxSize = 500;

					HistoryDeltaExtended partial;
					do
					{
						// CreatePart returns the delta itself once what remains fits, and that
						// identity is what ends the loop below.
						partial = delta.CreatePart(maxSize);
						_logger.Info($"Send history delta with {partial.Added.Length} entries.");

						// History parts get a longer five-minute request timeout than the
						// one-minute timeout used for applicable updates.
						var response = _helper.CreateRequest("/patch-management/windows-update/history-ex", TimeSpan.FromMinutes(5))
							.Update(ref partial);
						// A null response keeps the previous result and moves on to the next part
						// instead of failing the batch.
						if (response != null)
						{
							result = !response.IsError;
							if (!result)
								break;
						}
					}
					while (!ReferenceEquals(partial, delta));

					return result;
				});
			}
			catch (Exception ex)
			{
				// Unlike the query methods, failures here are rethrown with the message attached,
				// so callers must handle them.
				throw new PatchManagementException(50331704u, new object[] { ex.Message }, ex);
			}
		}

		/// <summary>Updating the list of applicable Windows updates.</summary>
		/// <param name="delta">Changes in the list of applicable updates.</param>
		/// <returns>
		/// <see langword="true" /> if the update list was successfully updated, <see langword="false" />
		/// otherwise.
		/// </returns>
		public bool UpdateWindowsUpdates(WindowsUpdatesDelta delta)
		{
			try
			{
				return WaitApiAvailable(() =>
				{
					var response = _helper.CreateRequest("/patch-management/windows-update/updates", TimeSpan.FromMinutes(1))
						.Update(ref delta);
					return !response.IsError;
				});
			}
			catch (Exception ex)
			{
				throw new PatchManagementException(50331705u, new object[] { ex.Message }, ex);
			}
		}

		/// <summary>Receipt of reference information about the history of installing updates.</summary>
		/// <param name="updateId">
		/// Identifier of the update, for which you want to get history entries identifiers, 
		/// or <see langword="null" /> if you want to get identifiers of all entries in history.
		/// </param>
		/// <returns>Identifiers of history entries that correspond to the search criteria.</returns>
		public string[] GetHistory(Guid? updateId)
		{
			try
			{
				return WaitApiAvailable(() =>
				{
					// With no identifier, the same endpoint returns every history entry
					// identifier.
					var requestUri = updateId != null
						? $"{"/patch-management/windows-update/history-ex"}?updateId={updateId.Value}"
						: "/patch-management/windows-update/history-ex";

					var response = _helper.CreateRequest(requestUri)
						.Get<string[]>();
					// An error response and an unreachable server both give an empty array, so
					// callers cannot tell "no entries" from "request failed".
					if (response.IsError)
						return Array.Empty<string>();

					return response.Model;
				});
			}
			catch (Exception ex)
			{
				_logger.Warn(ex);
				return Array.Empty<string>();
			}
		}

		/// <summary>Receipt of reference information about Windows updates.</summary>
		/// <param name="updateId">
		/// The identifier of the update to get information about, or <see langword="null" /> to
		/// get information about all updates.
		/// </param>
		/// <returns>Identifiers of updates that correspond to the search criteria.</returns>
		public Guid[] GetWindowsUpdates(Guid? updateId)
		{
			try
			{
				return WaitApiAvailable(() =>
				{
					var requestUri = updateId != null
						? $"{"/patch-management/windows-update/updates"}?updateId={updateId.Value}"
						: "/patch-management/windows-update/updates";

					var response = _helper.CreateRequest(requestUri)
						.Get<Guid[]>();
					if (response.IsError)
						return Array.Empty<Guid>();

					return response.Model;
				});
			}
			catch (Exception ex)
			{
				_logger.Warn(ex);
				return Array.Empty<Guid>();
			}
		}
	}
}
