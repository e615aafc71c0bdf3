/*
 * Wraps the Android Management device endpoints on top of the Connector HTTP helpers: get, list,
 * patch, delete and a set of remote commands. Each public method checks the resource name format,
 * logs, builds the URL from the management base URL and the name, and lets the base class send the
 * request and deserialize the reply. Every command method builds a specific DeviceCommand subtype
 * and routes it through IssueCommand, which posts it as JSON and returns the resulting Operation.
 * Errors are logged and rethrown, except that a 404 from Get or Delete is treated as an absent
 * device.
 */
using Newtonsoft.Json;
using System;
using Miletia.AndroidDevicesManagement.gapi.models.devices;
using Miletia.AndroidDevicesManagement.gapi.models.operations;
using Miletia.AndroidDevicesManagement.gapi.models.commands;
using Miletia.AndroidDevicesManagement.Models;
using Miletia.Common.Logging;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Miletia.Common.Utils;
using System.Text;
using Google;

namespace Miletia.AndroidDevicesManagement.gapi.connectors
{
	internal class DevicesConnector
		: Connector
	{
		private static string BASE_URL => AndroidConstants.ManagementApiBaseUrl;

		/// <summary>
		/// Separate from the base class logger, which is private there; both are obtained with the
		/// same logger name.
		/// </summary>
		private readonly ILogger _logger;

		public DevicesConnector(IProject project) 
			: base(project)
		{
			this._logger = Logger.GetLogger(this, AndroidConstants.ANDROID_LOGGER_NAME);
		}

		/// <summary>
		/// Gets a device.
		/// </summary>
		/// <param name="name">The name of the device in the form enterprises/{enterpriseId}/devices/{deviceId}.</param>
		/// <returns>A Device.</returns>
		public Device Get(string name)
		{
			if (string.IsNullOrWhiteSpace(name)) throw new ArgumentNullException(nameof(name));
			if (!name.IsValidDeviceName()) throw new ArgumentException("The name of the device does not match to the expected format: 'enterprises/{enterpriseId}/devices/{deviceId}");

			this._logger.Debug($"Getting device '{name}'.");

			try
			{
				return this.Get<Device>($"{BASE_URL}/{name}");
			}
			catch (GoogleApiException ex) when (ex.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
			{
				// A 404 arrives from the base class as a GoogleApiException with NotFound status
				// and becomes a null result, so callers must treat null as no such device.
				this._logger.Info($"The device '{name}' does not exists.");
				return null;
			}
			catch (Exception ex)
			{
				this._logger.Error($"An error occurred while getting the device '{name}'.", ex);
				throw;
			}
		}

		public virtual DevicesList List(string parent, int? pageSize = null, string pageToken = null)
		{
			if (string.IsNullOrWhiteSpace(parent)) throw new ArgumentNullException(nameof(parent));
			if (!parent.IsValidEnterpriseName()) throw new ArgumentException("parent is not a valid enterprise name");
			this._logger.Debug($"Lists the devices in enterprise '{parent}'");

			// Both entries are added even when null; how null values end up in the query string is
			// decided by AddQueryParameters.
			var parameters = new Dictionary<string, object> 
				{ 
					{ "pageSize", pageSize }, 
					{ "pageToken", pageToken } 
				};

			try
			{
				return this.Get<DevicesList>($"{BASE_URL}/{parent}/devices", parameters);
			}
			catch (Exception ex)
			{
				var msg = $"An error occurred while listing the devices in enterprise '{parent}.";
				this._logger.Error(msg, ex);
				throw;
			}
		}

		public Device Patch(string name, Device @default, string updateMask = null)
		{
			if (string.IsNullOrWhiteSpace(name)) throw new ArgumentNullException(nameof(name));
			if (@default == null) throw new ArgumentNullException(nameof(@default));
			if (!name.IsValidDeviceName()) throw new ArgumentException("name is not a valid device name");

			this._logger.Debug($"Updating device '{name}'.");
			
			var parameters = new Dictionary<string, object> 
				{ 
					{ "updateMask", updateMask } 
				};

			try
			{
				var content = new StringContent(JsonConvert.SerializeObject(@default), Encoding.UTF8, "application/json");
				return this.Patch<Device>($"{BASE_URL}/{name}", parameters, content);
			}
			catch (Exception ex)
			{
				this._logger.Error($"An error occurred while updating the device '{name}'.", ex);
				throw;
			}
		}

		public virtual bool Delete(string name, WipeDataFlag[] wipeDataFlags = null, string wipeReasonMessage = null)
		{
			if (string.IsNullOrWhiteSpace(name)) throw new ArgumentNullException(nameof(name));
			if (!name.IsValidDeviceName()) throw new ArgumentException("name is not a valid device name");

			this._logger.Debug($"Deleting device '{name}'");

			var parameters = new Dictionary<string, object> 
				{ 
					{ "wipeDataFlags", wipeDataFlags }, 
					{ "wipeReasonMessage", wipeReasonMessage } 
				};

			try
			{
				// The reply is deserialized as object, which Json.NET returns as a JObject for a
				// JSON object body. An empty object '{}' has Count 0 and yields true; a body such
				// as {"a":1} has Count 1 and yields false, as does any reply that is not a JSON
				// object.
				var result = this.Delete<object>($"{BASE_URL}/{name}", parameters) as JObject;

				return result != null && result.Count == 0;
			}
			catch (GoogleApiException ex) when (ex.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
			{
				// Deleting a device that is already gone reports success, so repeated deletes of
				// the same name return true.
				this._logger.Info($"The device '{name}' does not exists.");
				return true;
			}
			catch (Exception ex)
			{
				this._logger.Error($"An error occurred while deleting the device '{name}'.", ex);
				throw;
			}
		}

		/// <summary>
		/// Shared by every command method below; the name is validated here, so the command
		/// wrappers only check their own extra arguments.
		/// </summary>
		private Operation IssueCommand(string name, DeviceCommand deviceCommand)
		{
			if (string.IsNullOrWhiteSpace(name)) throw new ArgumentNullException(nameof(name));
			if (!name.IsValidDeviceName()) throw new ArgumentException("name is not a valid device name");

			this._logger.Debug($"Issuing command '{deviceCommand.Type}' to device '{name}'");

			try
			{
				var content = new StringContent(JsonConvert.SerializeObject(deviceCommand), Encoding.UTF8, "application/json");
				// The ':issueCommand' suffix is appended directly to the device name, giving
				// {BASE_URL}/enterprises/{enterpriseId}/devices/{deviceId}:issueCommand; no query
				// parameters are sent.
				return this.Post<Operation>($"{BASE_URL}/{name}:issueCommand", null, content);
			}
			catch (Exception ex)
			{
				this._logger.Error($"An error occurs while issuing a {deviceCommand.Type} command to the device {name}.", ex);
				throw;
			}
		}

		public Operation Lock(string name, TimeSpan? duration = null)
		{
			DeviceCommand lockCommand = new LockDeviceCommand { Duration = duration };

			return this.IssueCommand(name, lockCommand);
		}

		public Operation ResetPassword(string name, string newPassword = null, ResetPasswordFlag? flags = null, TimeSpan? duration = null)
		{
			// Null flags stay null rather than becoming an empty array; a set value is expanded by
			// Utils.TransformFlagsToArray into the array form the command carries.
			var resetPasswordFlags = flags != null ? Utils.TransformFlagsToArray(flags.GetValueOrDefault()) : null;
			DeviceCommand resetPasswordCommand = new ResetPasswordDeviceCommand { Duration = duration, NewPassword = newPassword, ResetPasswordFlags = resetPasswordFlags };

			return this.IssueCommand(name, resetPasswordCommand);
		}

		public Operation Reboot(string name, TimeSpan? duration = null)
		{
			DeviceCommand rebootCommand = new RebootDeviceCommand { Duration = duration };

			return this.IssueCommand(name, rebootCommand);
		}

		public Operation RelinquishOwnership(string name, TimeSpan? duration = null)
		{
			DeviceCommand relinquishOwnershipCommand = new RelinquishOwnershipDeviceCommand { Duration = duration };

			return this.IssueCommand(name, relinquishOwnershipCommand);
		}

		public Operation ClearAppData(string name, string[] packageNames, TimeSpan? duration = null)
		{
			// Both a null and an empty package list are rejected before anything is sent, so a
			// clear-data command always names at least one package.
			if (packageNames == null) throw new ArgumentNullException(nameof(packageNames));
			if (packageNames.Length == 0) throw new ArgumentException("No package names given to clear app data");

			var parameters = new ClearAppsDataParams { PackageNames = packageNames };
			DeviceCommand clearAppDataCommand = new ClearAppsDataDeviceCommand { Duration = duration, ClearAppsDataParams = parameters };

			return this.IssueCommand(name, clearAppDataCommand);
		}

		public Operation StartLostMode(string name, StartLostModeParams startLostModeParams, TimeSpan? duration = null)
		{
			if (startLostModeParams == null) throw new ArgumentNullException(nameof(startLostModeParams));

			DeviceCommand startLostModeCommand = new StartLostModeDeviceCommand { Duration = duration, StartLostModeParams = startLostModeParams };

			return this.IssueCommand(name, startLostModeCommand);
		}

		public Operation StopLostMode(string name, TimeSpan? duration = null)
		{
			// Unlike the other parameterless commands, stop-lost-mode always carries a params
			// object, here an empty StopLostModeParams.
			DeviceCommand stopLostModeCommand = new StopLostModeDeviceCommand { Duration = duration, StopLostModeParams = new StopLostModeParams() };

			return this.IssueCommand(name, stopLostModeCommand);
		}
	}
}
