/*
 * Serves the manager's option panels as ASP.NET MVC actions: certificates, general settings, pulse
 * frequency, authentication, user profiles, notifications, tag names, database cleanup,
 * third-party sync and agent update charts. Most write actions call the static
 * DaoManagerConfiguration.SetConfig for each key and then SaveCurrentConfiguration on a DAO bound
 * to the request's Transaction. Read actions fill ViewData or return JSON. Work that must see
 * committed data, such as engine refreshes, is attached to Transaction.TransactionCommitted, so it
 * runs only once the request's changes are committed. LoggedUser, daoFactory, _daoUser,
 * _asyncEngine and _mqttEngine come from the WebController base and are shared by all actions.
 */
using Microsoft.Security.Application;
using Newtonsoft.Json;
using Miletia.Controllers.Web.Common;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using System.Web.Script.Serialization;

using Miletia;
using Miletia.AccountEngine;
using Miletia.AndroidDevicesManagement;
using Miletia.BaseConfiguration;
using Miletia.BaseConfiguration.Models;
using Miletia.Common.Logging;
using Miletia.Common.Manager;
using Miletia.Common.Manager.Authentication;
using Miletia.Common.Manager.CustomTask;
using Miletia.Common.Models;
using static Miletia.Common.OemConfiguration;
using Miletia.Common.Utils;
using Miletia.Common.Windows;
using Miletia.Dao;
using Miletia.Dao.Models.Licenses;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.WebManager;
using Miletia.Dao.Utils;
using Miletia.Dao.Utils.Models;
using Miletia.Engine.Pulse;
using Miletia.FileTransfer;
using Miletia.Glpi;
using Miletia.Glpi.Models;
using Miletia.LicenseEngine;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Utils;
using Miletia.Manager.Conformity.Models;
using Miletia.Manager.Engine;
using Miletia.Manager.Engine.AutoInventoryEngine;
using Miletia.Manager.Queue;
using Miletia.ManagerMqtt;
using Miletia.VncSecureEngine;
using Miletia.Web.Manager.Models;
using Miletia.Web.Manager.Models.Options;
using Miletia.Web.Manager.Models.Account;
using Miletia.Web.Server.Administration;

using Miletia.Web.Manager.Pulse;
using Miletia.Manager.Engines;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Web.Manager.Controllers
{
	/// <summary>
	/// Pages de configuration du manager
	/// </summary>
	public class OptionsController : WebController
	{
		/// <summary>
		/// Created once per controller instance in the constructor. Several actions call
		/// Logger.GetLogger(this) directly instead of using this field.
		/// </summary>
		private readonly ILogger _logger;

		/// <summary>
		/// Default constructor
		/// </summary>
		public OptionsController() : base()
		{
			//Logger
			this._logger = Logger.GetLogger(this);
		}

		#region Panel Options / General

		/// <summary>
		/// Permet de charger la vue postant les informations relatives au panel utilisateur du manager
		/// </summary>
		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[HttpGet]
		public ActionResult PanelOptions()
		{
			// InitInfo has to fill ViewData before PartialView renders, since the view reads its
			// settings from there.
			this.InitInfo();
			return PartialView();
		}

		/// <summary>
		/// Asks the server administration for the certificate currently bound to the site. The
		/// result can be null, and callers use null-conditional access on it.
		/// </summary>
		private X509Certificate2 GetCertificate()
		{
			var serverAdmin = ServerAdministration.GetServerAdministration();
			return serverAdmin.GetBoundCertificate();
		}

		/// <summary>
		/// The one-second output cache lets repeated polls within a second share one answer. On a
		/// SaaS server the action returns 204 with no body, so no certificate alert is built at
		/// all.
		/// </summary>
		[OutputCache(VaryByParam = "*", Duration = 1, NoStore = false)]
		[HttpGet]
		[Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
		public ActionResult GetCertificateStatus()
		{
			if (ConfigurationManager.IsSaasServer())
			{
				return new HttpStatusCodeResult(204);
			}

			// A missing binding gives a null certificate, and so a null expiration date. The model
			// then has IsBound false, IsExpired false and IsValid false.
			var boundCertificate = this.GetCertificate();
			var expirationDate = boundCertificate?.GetExpirationDate();
			// IsValid uses X509Certificate2.Verify, which checks the chain against the default
			// policy. It can be false even when the certificate has not expired.
			var model = new CertificateStatus
			{
				IsBound = boundCertificate != null,
				ExpirationDate = expirationDate,
				DisplayAlert = true,
				NextAlertDate = null,
				IsExpired = expirationDate.HasValue && expirationDate.Value < DateTime.UtcNow,
				IsValid = boundCertificate?.Verify() ?? false
			};

			// remindBefore is the alert step the expiration date falls in now. The branches below
			// compare it with the step the user last dismissed, LastCertificateAlertRemind, using
			// their enum order.
			var remindBefore = model.ExpirationDate.GetAlertSchedule();
			// A missing, invalid or expired certificate always raises the alert, whatever the user
			// dismissed before.
			if (!model.IsBound || !model.IsValid || model.IsExpired)
			{
				model.DisplayAlert = true;
			}
			else if (remindBefore == AlertSchedule.None)
			{
				model.DisplayAlert = false;
			}
			else if (LoggedUser.LastCertificateAlertRemind == AlertSchedule.None)
			{
				model.DisplayAlert = true;
			}
			else
			{
				// The alert comes back only once the schedule has moved to a lower step than the
				// one dismissed. If the user dismissed the current step, the values are equal and
				// the alert stays hidden until the next step starts.
				model.DisplayAlert = remindBefore < LoggedUser.LastCertificateAlertRemind;
			}

			if (!model.IsExpired && model.DisplayAlert)
			{
				// One step below the current one, clamped so it never drops under the enum's zero
				// value. GetAlertDate then gives the date that lower step begins, which the client
				// shows as the next reminder.
				var remindBeforePrevious = (AlertSchedule)Math.Max((int)remindBefore - 1, 0);
				model.NextAlertDate = model.ExpirationDate.GetAlertDate(remindBeforePrevious);
			}

			return new JsonNetResult(model);
		}

		/// <summary>
		/// Records or clears the user's certificate reminder dismissal. GetCertificateStatus reads
		/// it back to decide whether to show the alert. remind true clears the dismissal, and
		/// remind false stores the current alert step.
		/// </summary>
		[ValidateAntiForgeryToken]
		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[HttpPost]
		[Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
		public void SetCertificateReminder(bool remind)
		{
			// Nothing is dismissed yet, so there is nothing to reset and no database write.
			if (remind && LoggedUser.LastCertificateAlertRemind == AlertSchedule.None)
			{
				return;
			}

			if (remind)
			{
				_logger.Info("Reset certificate expiration reminder for user " + this.LoggedUser.Login);
				// Going back to None makes GetCertificateStatus show the alert again on the next
				// poll for a valid certificate within an alert window.
				LoggedUser.LastCertificateAlertRemind = AlertSchedule.None;
				_daoUser.Update(LoggedUser);
				return;
			}

			var boundCertificate = this.GetCertificate();
			var expirationDate = boundCertificate?.GetExpirationDate();
			// With no bound certificate there is no schedule to remember, so the dismissal is not
			// recorded.
			if (!expirationDate.HasValue)
			{
				return;
			}

			var remindBefore = expirationDate.GetAlertSchedule();
			// The same step is already dismissed, so the user record is not written again.
			if (LoggedUser.LastCertificateAlertRemind == remindBefore)
			{
				return;
			}

			// Same one-step-lower date as in GetCertificateStatus, used here only for the log line
			// that says when the alert will reappear.
			var remindBeforePrevious = (AlertSchedule)Math.Max((int)remindBefore - 1, 0);
			var remindDate = expirationDate.GetAlertDate(remindBeforePrevious);
			if (remindDate.HasValue)
			{
				_logger.Info($"Don't remind certificate expiration for user {this.LoggedUser.Login} before {remindDate.GetValueOrDefault():MM/dd/yyyy}");
			}

			// Storing the current step hides the alert until GetAlertSchedule returns a lower
			// step.
			LoggedUser.LastCertificateAlertRemind = remindBefore;
			_daoUser.Update(LoggedUser);
		}

		[OutputCache(VaryByParam = "*", Duration = 1, NoStore = false)]
		[HttpGet]
		[Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
		public ActionResult CheckMetrics()
		{
			// The default lambda returns null when the key has never been stored. The client gets
			// null rather than false and can tell "never chosen" apart from "refused".
			bool? isMetricsMode = this.daoFactory.CreateDaoManagerConfiguration(this.Transaction).RetrieveConfig<bool?>("METRICS.ALLOW_REPORT", () =>
			{
				// default value
				return null;
			});
			return new JsonNetResult(isMetricsMode);
		}

		[ValidateAntiForgeryToken]
		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[HttpPost]
		[Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
		public void SetMetrics(bool allowMetrics)
		{
			// Written through SaveConfiguration for this single key, not through the SetConfig
			// plus SaveCurrentConfiguration pattern used by most other actions.
			this.daoFactory.CreateDaoManagerConfiguration(this.Transaction).SaveConfiguration<bool>("METRICS.ALLOW_REPORT", allowMetrics);
		}

		#endregion Panel Options / Privileges

		#region Panel Options / Setting

		/// <summary>
		/// Permet de charger la vue postant les informations relatives au panel Option / Setting
		/// </summary>
		/// <returns>Résultat de la vue</returns>
		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[HttpGet]
		[Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
		public ActionResult Settings()
		{
			// Both helpers write into ViewData. CalculatePulseInfo also stages
			// pulse_frequency_unenrolled through SetConfig, but this action never calls
			// SaveCurrentConfiguration.
			this.InitInfo();
			this.CalculatePulseInfo();
			return PartialView();
		}

		/// <summary>
		/// Permet de poster les informations concernant le panel de setting
		/// </summary>
		/// <param name="tmpFolder">Local adresse Temp folder</param>
		/// <param name="externalAddress">External DNS address</param>
		[ValidateAntiForgeryToken]
		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[HttpPost]
		[Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
		public void SetSetting(string tmpFolder, string showHiddenTasks, string externalAddress, string showDefaultDevicesList)
		{
			// A null externalAddress means the field was not posted, so the stored DNS name is
			// kept. A posted value that fails the check throws before any key is written.
			if (externalAddress != null)
			{
				if (!NetworkTools.CheckExternalAddress(externalAddress))
				{
					throw new LocalizedException("Setting_Dns_Address_Check");
				}
			}
			else
			{
				externalAddress = DaoManagerConfiguration.GetDns();
			}

			var daoMngConf = this.daoFactory.CreateDaoManagerConfiguration(this.Transaction);
			DaoManagerConfiguration.SetConfig("folder_tmp", tmpFolder);
			// Stores "True" when the checkbox field is present at all and "False" when it is
			// absent, whatever value it carries.
			DaoManagerConfiguration.SetConfig("DEVICESLIST.SHOWEXEMPLES", (showDefaultDevicesList != null).ToString());
			DaoManagerConfiguration.SetConfig("external_address", externalAddress);

			bool isValidSetting = false;
			// Only text that bool.TryParse reads as true, such as "true" in any case, turns the
			// option on. Blank, "false" or unparseable text all give false.
			bool showHiddenTasksSetting = (!string.IsNullOrWhiteSpace(showHiddenTasks) &&
											bool.TryParse(showHiddenTasks, out isValidSetting) && isValidSetting);
			// This setting belongs to the user, not the manager. The user row is updated only when
			// the value actually changes.
			if (showHiddenTasksSetting != LoggedUser.ShowHiddenTasks)
			{
				var daoUser = this.daoFactory.CreateDaoUser(this.Transaction);
				LoggedUser.ShowHiddenTasks = showHiddenTasksSetting;
				daoUser.Update(LoggedUser);
				// Task list refresh and logging wait for the commit, so a rolled-back request does
				// not refresh the lists or log a change that never happened.
				this.Transaction.TransactionCommitted += () =>
				{
					_logger.Info($"{LoggedUser.Login} set to {(showHiddenTasksSetting ? "show" : "hide")} hidden tasks");
					this._asyncEngine.RefreshTasksList(Async.EventArgs.TaskType.Domaine);
				};
			}

			// Saves the staged folder, examples and address keys. The daoMngConf instance was
			// created before the SetConfig calls, and this call must come after them.
			daoMngConf.SaveCurrentConfiguration();
			// After commit the general settings are refreshed and, when an MQTT engine exists, it
			// is told the DNS name may have changed. _mqttEngine can be null, hence the check.
			this.Transaction.TransactionCommitted += () =>
			{
				this._asyncEngine.RefreshGeneralSettings();
				if (this._mqttEngine != null)
				{
					this._mqttEngine.UpdateDns();
				}
			};
		}

		/// <summary>
		/// Permet de vérifier l'adresse réseau renseigné par l'utilisateur dans la vue de configuration.
		/// </summary>
		/// <param name="address">Adresse réseau de la machine hôte</param>
		/// <returns>true si l'adresse est valide, false sinon</returns>
		[ValidateAntiForgeryToken]
		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[HttpPost]
		[Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
		public JsonResult CheckExternalAddress(string address)
		{
			// An empty address means "check the stored one", so the user can test the current
			// setting without typing it.
			if (string.IsNullOrEmpty(address))
			{
				address = DaoManagerConfiguration.GetDns();
			}

			var result = NetworkTools.CheckExternalAddress(address);
			return Json(result);
		}

		/// <summary>
		/// Permet de poster les informations concernant la fréquence des pulses
		/// </summary>
		/// <param name="pulseFrequencyValue">Fréquence des pulses</param>
		/// <returns>Formatted JSON with pulseFrequencyValue value</returns>
		[ValidateAntiForgeryToken]
		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[HttpPost]
		[Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
		public JsonResult SetPulseSetting(string pulseFrequencyValue, string pulseFrequencyValueCustom, int customMode)
		{
			// The custom field is in minutes. Unparseable text becomes 0, which stores a custom
			// value of 0 seconds when custom mode is on.
			int customValueNoConvert;
			if (!int.TryParse(pulseFrequencyValueCustom, out customValueNoConvert))
				customValueNoConvert = 0;

			// Minutes to seconds: "15" becomes 900, which is what pulse_custom_value keeps.
			var customValue = customValueNoConvert * 60;
			var pulseUpdate = new PulseValueJson()
			{
				Result = Localization.Instance["Settings_save_succes"]
			};
			var daoMngConf = this.daoFactory.CreateDaoManagerConfiguration(this.Transaction);

			// Convert.ToBoolean on an int is true for any non-zero value, so any non-zero
			// customMode selects custom mode.
			bool customModeBool = Convert.ToBoolean(customMode);

			// Preset mode stores the chosen preset and clears the custom flag but leaves the old
			// custom value in place. Custom mode stores the new value and sets the flag but keeps
			// the old preset.
			if (!customModeBool)
			{
				DaoManagerConfiguration.SetConfig("pulse_frequency_mode", pulseFrequencyValue);
				DaoManagerConfiguration.SetConfig("pulse_custom", "0");
			}
			else
			{
				DaoManagerConfiguration.SetConfig("pulse_custom_value", customValue);
				DaoManagerConfiguration.SetConfig("pulse_custom", "1");
			}

			// With setValue true this also stages pulse_frequency and pulse_frequency_unenrolled.
			// It must run before SaveCurrentConfiguration so those keys are saved too. It turns
			// 900 back into "15" before using it.
			CalculateFrequencyToShow(pulseFrequencyValue, customModeBool, customValue.ToString(), pulseUpdate, true);
			daoMngConf.SaveCurrentConfiguration();
			var result = new KeyValuePair<bool, PulseValueJson>(true, pulseUpdate);
			return Json(result);
		}

		[HttpGet]
		[Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
		public JsonResult GetAutoInventorySettings()
		{
			// AutomaticInventoryFrequency.None is sent as JSON null, so the client sees no
			// frequency rather than the None name.
			object result = null;
			var frequency = ConfigurationManager.GetAutomaticInventoryFrequency();
			if (frequency != AutomaticInventoryFrequency.None)
			{
				result = frequency;
			}

			return Json(result, JsonRequestBehavior.AllowGet);
		}

		[ValidateAntiForgeryToken]
		[HttpPost]
		[Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
		public JsonResult SetAutoInventorySettings(bool? enable, string frequency)
		{
			object result;
			try
			{
				AutomaticInventoryFrequency automInvFrequency;
				// Parsing ignores case. Enum.TryParse also accepts numeric text, so a number
				// matching an enum value is accepted. Failure throws into the catch below, which
				// returns a false result instead of an error page.
				if (!Enum.TryParse(frequency, true, out automInvFrequency))
				{
					throw new FormatException($"Unable to parse a {typeof(AutomaticInventoryFrequency).Name} from value `{frequency}´");
				}

				var daoMngConf = this.daoFactory.CreateDaoManagerConfiguration(this.Transaction);
				// A null enable is treated as false, both in the stored key and in the engine
				// switch below.
				DaoManagerConfiguration.SetConfig("AUTOINVENTORY.ENABLE", enable.GetValueOrDefault());
				DaoManagerConfiguration.SetConfig("AUTOINVENTORY.FREQUENCY", automInvFrequency.ToString());

				// The engine switches right away inside the request, not after commit. A later
				// failure in the request would leave the engine state ahead of the stored keys.
				AutoInventoryEngine.Instance.SwitchEnabledState(enable.GetValueOrDefault(), OSFamily.Unspecified);
				result = new KeyValuePair<bool, string>(true, Localization.Instance["Settings_save_succes"]);
			}
			catch (Exception ex)
			{
				// Any failure, including the parse error above, is logged and reported as a
				// (false, localized error) pair. The action itself always answers with JSON.
				Logger.GetLogger(this).Error("An error occurs while saving Automatic Inventory settings", ex);
				result = new KeyValuePair<bool, string>(false, Localization.Instance["Settings_Save_Error"]);
			}

			return Json(result, JsonRequestBehavior.AllowGet);
		}

		#endregion Panel Options / Setting

		#region Panel Options / Certificate

		/// <summary>
		/// Permet de charger la vue postant les informations relatives au panel certificate
		/// </summary>
		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[HttpGet]
		[Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
		public JsonResult GetCertificatesList(string sidx, string sord)
		{
			// Builds the grid of every certificate in the local machine's personal store. Each row
			// shows how many enrolled, enabled devices already carry it and whether it can still
			// be pushed to the others.
			var serverAdmin = ServerAdministration.GetServerAdministration();
			var daoAgent = this.daoFactory.CreateDaoAgent(this.Transaction);

			// get certificate info
			var totalDevices = daoAgent.CountAllEnrolledEnable();
			// The certificate recorded by serial number in the configuration. The check below
			// clears it when it is the same certificate as the one bound to the site.
			var certificateName = DaoManagerConfiguration.GetConfig("certificate_serialnumber");
			var certificate = serverAdmin.GetCertificate(certificateName);

			var boundCertificate = serverAdmin.GetCertificate();
			if (boundCertificate != null && certificate != null && boundCertificate.Thumbprint == certificate.Thumbprint)
			{
				// should not happen
				certificate = null;
			}

			// build certificate list
			var models = this.GetCertificates()
				.Select(x =>
				{
					// FriendlyName is used when set. Otherwise the name comes from the subject's
					// CN.
					var certName = x.FriendlyName;
					if (string.IsNullOrWhiteSpace(certName))
					{
						// get certificate name from CN
						var match = Regex.Match(x.Subject, @"(?<key>(CN))=(?<value>([^,\s])+)");
						if (match.Success)
						{
							certName = match.Groups["value"].Value;
						}
					}

					var model = new Certificate
					{
						Name = certName,
						Serial = x.SerialNumber,
						Active = boundCertificate != null && x.Thumbprint == boundCertificate.Thumbprint,
						ExpirationDate = Convert.ToDateTime(x.GetExpirationDateString()),
						TotalDevices = totalDevices
					};
					// The active certificate counts as deployed on every enrolled device. Other
					// certificates count the agents recorded with their serial number.
					model.ConfiguredDevices = model.Active ? totalDevices : daoAgent.CountCertificate(x.SerialNumber);
					// A row can be uploaded only when it is not the active certificate and some
					// enrolled devices still lack it. With 10 enrolled devices and 10 carrying it,
					// CanUpload is false.
					model.CanUpload = !model.Active && model.ConfiguredDevices < totalDevices;
					return model;
				}).ToArray();

			// let's order
			if (!string.IsNullOrEmpty(sidx))
			{
				// A missing sord, or "asc" in any case, sorts ascending. Any other value sorts
				// descending.
				bool isAscendantOrder = string.IsNullOrEmpty(sord) || (sord.ToLower() == "asc");
				try
				{
					// Sorts by the model property whose name is in sidx. An unknown name or values
					// that cannot be compared throw, and the catch below keeps the unsorted array.
					models = (isAscendantOrder ? models.OrderBy(x => x.GetPropertyValue(sidx))
											  : models.OrderByDescending(x => x.GetPropertyValue(sidx))).ToArray();
				}
				catch (Exception ex)
				{
					Logger.GetLogger(this).Error($"Unable to order certificates by {sidx}", ex);
				}
			}

			// The grid is not paged: page is always "0" and total equals the row count.
			var gridModel = new JsonGrid()
			{
				page = "0",
				records = models.Length.ToString(CultureInfo.InvariantCulture),
				total = models.Length,
				rows = models
			};

			return Json(gridModel, JsonRequestBehavior.AllowGet);
		}

		/// <summary>
		/// Permet de charger la vue postant les informations relatives au panel certificate
		/// </summary>
		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[HttpGet]
		[Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
		public FileContentResult GetCertificat()
		{
			// Stays null when the lookup or export fails, and MVC answers a null result with an
			// empty response.
			FileContentResult fileContentResult = null;

			try
			{
				var certificateName = DaoManagerConfiguration.GetConfig("certificate_serialnumber");
				var certificate = ServerAdministration.GetServerAdministration().GetCertificate(certificateName);
				// X509ContentType.Cert exports only the public certificate as DER, without the
				// private key. A missing certificate throws here and ends in the catch.
				fileContentResult = new FileContentResult(certificate.Export(X509ContentType.Cert), "application/octet-stream")
				{
					FileDownloadName = @"miletia_certificate.cer"
				};
			}
			catch (Exception ex)
			{
				Logger.GetLogger(this).Error("Unable to get certificate", ex);
			}

			return fileContentResult;
		}

		#endregion Panel Options / Certificate

		#region Panel Options / Authentication

		/// <summary>
		/// Permet de poster les informations concernant le panel authentication / mode
		/// </summary>

		/// <param name="mode">Type de connexion (0 = Logiciel, 1 = LDAP)</param>
		/// <param name="server">Adresse du serveur Active Directory</param>
		/// <param name="create">Créer un compte pour l'utilisateur</param>
		/// <param name="group">Group Active Directory nécessaire à l'authentification</param>
		/// <param name="enableGroups">Activation des groupes LDAP autorisés</param>
		[ValidateAntiForgeryToken]
		[HttpPost]
		[Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
		public JsonResult SetAuthenticationMode(AuthenticationMode mode, string server, bool create,
			string group, string enableGroups, string groups, string profile)
		{
			// Writes the authentication settings and echoes the stored mode back. Blank server or
			// profile values leave their stored keys unchanged, while group and flags are always
			// overwritten.
			var result = new AuthenticationValueJson() { Result = Localization.Instance["Settings_save_succes"] };
			var daoMngConf = this.daoFactory.CreateDaoManagerConfiguration(this.Transaction);

			string modeConfig = DaoManagerConfiguration.GetConfig("authentication_mode");
			string modeNewConfig = ((int)mode).ToString();
			string serverConfig = DaoManagerConfiguration.GetConfig("authentication_ldap_server");

			// The authenticator is reset only when the mode changes or a non-blank server differs
			// from the stored one. A blank server never triggers a reset by itself.
			if ((modeConfig != modeNewConfig) || (!string.IsNullOrWhiteSpace(server) && serverConfig != server))
			{
				Authenticator.ResetAuthenticator();
			}

			DaoManagerConfiguration.SetConfig("authentication_mode", modeNewConfig);
			if (!string.IsNullOrEmpty(server))
			{
				DaoManagerConfiguration.SetConfig("authentication_ldap_server", server);
			}

			if (groups != null)
			{
				// Trailing semicolons are trimmed, so "g1;g2;" is stored as "g1;g2". A null groups
				// leaves the stored list untouched, while an empty string clears it.
				DaoManagerConfiguration.SetConfig("default_ad_groups", groups.TrimEnd(';'));
			}

			if (!string.IsNullOrEmpty(profile))
			{
				DaoManagerConfiguration.SetConfig("default_ad_profile", profile);
			}

			DaoManagerConfiguration.SetConfig("authentication_create_account", create ? "1" : "0");
			DaoManagerConfiguration.SetConfig("authentication_group_access", group);
			// Like the other checkbox fields, any non-empty enableGroups value stores "True".
			DaoManagerConfiguration.SetConfig("authentication_group_enable", (!string.IsNullOrEmpty(enableGroups)).ToString());
			daoMngConf.SaveCurrentConfiguration();

			// Reads the mode back after saving and parses it into the enum, so the client gets
			// what was stored rather than what it sent.
			string modeResult = DaoManagerConfiguration.GetConfig("authentication_mode");
			result.AuthenticationType = (AuthenticationMode)Enum.Parse(typeof(AuthenticationMode), modeResult);
			return Json(new KeyValuePair<bool, AuthenticationValueJson>(true, result));
		}

		/// <summary>
		/// Permet de poster les informations concernant le paramètre 2FA de l'authentification
		/// </summary>
		/// <param name="require2Fa">Rendre la 2FA obligatoire</param>
		[ValidateAntiForgeryToken]
		[HttpPost]
		[Authorize(Roles = RoleAuthorization.SuperadminOnly)]
		public ActionResult SetAuthenticationSecurity(bool? require2Fa)
		{
			bool isSuccess = false;
			bool hasMyAccount = false;
			string message = Localization.Instance["Settings_Save_Error"];

			try
			{
				// A null require2Fa stores false.
				DaoManagerConfiguration.SetConfig("2fa_required", require2Fa.GetValueOrDefault());
				this.daoFactory.CreateDaoManagerConfiguration(this.Transaction).SaveCurrentConfiguration();
				isSuccess = true;
				message = Localization.Instance["Settings_save_succes"];
				// hasMyAccount is true when the current superadmin has no 2FA yet. The client can
				// then send them to the predirectUrl page to configure it.
				hasMyAccount = !LoggedUser.TwoFAEnabled;
			}
			catch (Exception e)
			{
				// On failure success stays false and the error text stays the localized save
				// error. The JSON reply is still sent.
				Logger.GetLogger(this).Error(e);
			}

			var result = new { success = isSuccess, error = message, hasMyAccount = hasMyAccount, predirectUrl = "/Account/Configure2Fa" };
			return Json(result, JsonRequestBehavior.AllowGet);
		}

		/// <summary>
		/// Configure Android settings
		/// </summary>
		[HttpGet]
		[Authorize(Roles = RoleAuthorization.PrivilegeAndroidAdministrate)]
		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		public ActionResult AndroidSettings()
		{
			return RedirectToAction(actionName: "Settings", controllerName: "AndroidDevicesManagement");
		}

		#endregion Panel Options / Authentication

		#region Panel Options / File Transfer

		/// <summary>
		/// Permet de charger la vue postant les informations relatives au panel File Transfer Configuration
		/// </summary>
		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[HttpGet]
		[Authorize(Roles = RoleAuthorization.PrivilegeFileTransfer)]
		public ActionResult FileTransferConfiguration()
		{
			// The speed limits are passed to the view as the raw stored text, without parsing.
			ViewData["FileTransfer_Download_Speed_Limit"] = DaoManagerConfiguration.GetConfig("FileTransfer.Direct.Global.Speed.DownloadLimit");
			ViewData["FileTransfer_Upload_Speed_Limit"] = DaoManagerConfiguration.GetConfig("FileTransfer.Direct.Global.Speed.UploadLimit");

			bool p2pStatus;
			// The P2P keys go into ViewData only when they parse. On missing or invalid values the
			// keys are absent, and the view has to cope with that.
			if (bool.TryParse(DaoManagerConfiguration.GetConfig("FileTransfer.P2P.Status"), out p2pStatus))
			{
				ViewData["P2P_Status"] = p2pStatus;
			}

			int p2pPort;
			if (int.TryParse(DaoManagerConfiguration.GetConfig("FileTransfer.P2P.Port"), out p2pPort))
			{
				ViewData["P2P_Port"] = p2pPort;
			}

			return PartialView();
		}

		/// <summary>
		/// Permet de poster les informations concernant le panel de file transfer configuration
		/// </summary>
		[ValidateAntiForgeryToken]
		[HttpPost]
		[Authorize(Roles = RoleAuthorization.PrivilegeFileTransfer)]
		public void SetFileTransferConfiguration(FileTransferConfigurationJson configuration)
		{
			var daoMngConf = this.daoFactory.CreateDaoManagerConfiguration(this.Transaction);
			// Written with the invariant culture so the stored text does not depend on the
			// server's regional settings.
			DaoManagerConfiguration.SetConfig("FileTransfer.Direct.Global.Speed.DownloadLimit", configuration.SpeedDownload.ToString(CultureInfo.InvariantCulture));
			DaoManagerConfiguration.SetConfig("FileTransfer.Direct.Global.Speed.UploadLimit", configuration.SpeedUpload.ToString(CultureInfo.InvariantCulture));

			daoMngConf.SaveCurrentConfiguration();
		}

		/// <summary>
		/// Permet de poster les informations concernant les configurations P2P
		/// </summary>
		[ValidateAntiForgeryToken]
		[HttpPost]
		[Authorize(Roles = RoleAuthorization.PrivilegeFileTransfer)]
		public void P2PConfiguration(P2PConfiguration configuration)
		{
			var daoMngConf = this.daoFactory.CreateDaoManagerConfiguration(this.Transaction);
			DaoManagerConfiguration.SetConfig("FileTransfer.P2P.Status", configuration.P2PStatus.ToString(CultureInfo.InvariantCulture));
			DaoManagerConfiguration.SetConfig("FileTransfer.P2P.Port", configuration.P2PPort.ToString(CultureInfo.InvariantCulture));
			daoMngConf.SaveCurrentConfiguration();

			// Publishes "status;port", for example "True;port", right after the save and not on
			// commit. Subscribers can receive it even if the transaction later rolls back.
			MqttEngine.GetInstance().Publish("Settings/P2P_Config",
											 string.Format("{0};{1}", configuration.P2PStatus, configuration.P2PPort),
											 true);
		}

		#endregion Panel Options / File Transfer

		#region Panel Options / User

		/// <summary>
		/// Permet de charger la vue postant les informations relatives au panel Option / User
		/// </summary>
		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[HttpGet]
		[Authorize(Roles = RoleAuthorization.PrivilegeAccounterManage)]
		public ActionResult Users()
		{
			return PartialView();
		}

		[HttpGet]
		[Authorize(Roles = RoleAuthorization.PrivilegeAccounterManage)]
		public ActionResult EditUser(int id = 0)
		{
			// id defaults to 0. Both 0 and an unknown id give a null user, which the view treats
			// as a new account.
			var user = this._daoUser.Get(id);
			if (user == null)
			{
				if (((int)AuthenticationMode.Ldap).ToString() == DaoManagerConfiguration.GetConfig("authentication_mode"))
					//in LDAP mode unable to create account
					return RedirectToAction("Users", "Options");
			}

			var daoGrpManual = this.daoFactory.CreateDaoGroupManual(this.Transaction);
			var rootGroup = daoGrpManual.GetRootGroup();

			// The view gets the logged user, all existing logins, the root group id and the 2FA
			// requirement alongside the edited user.
			ViewData["LoggedUser"] = LoggedUser;
			ViewData["ExistingUsers"] = this._daoUser.GetAll().Select(x => x.Login).ToList();
			ViewData["RootGroupId"] = rootGroup.Id;
			ViewData["authentication_2fa_required"] = ConfigurationManager.Is2FaRequired();
			return PartialView(user);
		}

		[HttpGet]
		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		public ActionResult MyAccount()
		{
			// No role attribute here: any signed-in user can open the EditUser view on their own
			// account. ExistingUsers is not set on this path.
			var daoGrpManual = this.daoFactory.CreateDaoGroupManual(this.Transaction);
			var rootGroup = daoGrpManual.GetRootGroup();

			ViewData["LoggedUser"] = LoggedUser;
			ViewData["RootGroupId"] = rootGroup.Id;
			return PartialView("EditUser", LoggedUser);
		}

		#endregion Panel Options / User

		#region Panel Options / User Profiles

		[HttpGet]
		[Authorize(Roles = RoleAuthorization.PrivilegeAccounterManage)]
		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		public ActionResult UserProfiles()
		{
			return PartialView();
		}

		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[HttpPost]
		[ValidateAntiForgeryToken]
		public JsonResult GetProfiles(int userId)
		{
			IList<UserProfile> profiles = new List<UserProfile>();
			// Marks the transaction as read-only by default, since the action only reads.
			this.Transaction.DefaultReadOnly = true;
			UserPoco currentAccount = null;
			// userId 0 means a new account, so there is no current account to compare with.
			if (userId != 0)
			{
				currentAccount = this.daoFactory.CreateDaoUser(this.Transaction).Get(userId);
			}

			// Managers editing someone else, or creating a user, get every profile. A user viewing
			// their own account gets only their own profile, so it cannot be switched from there.
			if (AccountManager.IsInRole(User, RoleAuthorization.PrivilegeAccounterManage) && currentAccount != LoggedUser)
			{
				foreach (var userProfile in this.daoFactory.CreateDaoUserProfile(this.Transaction).GetAll())
				{
					var profile = this.CreateUserProfileForUI(userProfile);
					profiles.Add(profile);
				}
			}
			else if (LoggedUser != null)
			{
				var profile = this.CreateUserProfileForUI(LoggedUser.Profile);
				profiles.Add(profile);
			}

			return Json(profiles, JsonRequestBehavior.AllowGet);
		}

		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[HttpGet]
		[Authorize(Roles = RoleAuthorization.PrivilegeAccounterManage)]
		public JsonResult GetAllProfiles()
		{
			IList<UserProfile> profiles = new List<UserProfile>();
			this.Transaction.DefaultReadOnly = true;
			var daoUser = this.daoFactory.CreateDaoUser(this.Transaction);
			foreach (var userProfile in this.daoFactory.CreateDaoUserProfile(this.Transaction).GetAll())
			{
				// Each profile is sent with its users reduced to id and login.
				var users = daoUser.GetAllFromProfile(userProfile).Select(this.CreateUserForUI).ToArray();
				var profile = this.CreateUserProfileForUI(userProfile, users);
				profiles.Add(profile);
			}

			return Json(profiles, JsonRequestBehavior.AllowGet);
		}

		/// <summary>
		/// Converts a stored profile into the UI model. Stored role names are mapped through
		/// UserProfileRoles to a level per profile role. Throws on a null profile.
		/// </summary>
		private UserProfile CreateUserProfileForUI(UserProfilePoco userProfile, ICollection<User> users = null)
		{
			if (userProfile == null)
			{
				throw new ArgumentNullException("userProfile");
			}

			var profile = new UserProfile
			{
				Id = userProfile.Id,
				Name = userProfile.Name,
				Users = users != null && users.Count > 0 ? users.ToArray() : null
			};
			foreach (var roleName in userProfile.Roles.Select(x => x.Name))
			{
				// Role names that UserProfileRoles does not know are skipped. When several stored
				// roles map to the same profile role, the last one read sets the level.
				var profileRole = UserProfileRoles.Find(roleName);
				if (profileRole != null)
				{
					profile.Roles[profileRole.Name] = profileRole.GetLevel(roleName);
				}
			}

			return profile;
		}

		/// <summary>
		/// Keeps only id and login, so no other user data reaches the client.
		/// </summary>
		private User CreateUserForUI(UserPoco user)
		{
			if (user == null)
			{
				throw new ArgumentNullException("user");
			}

			return new User
			{
				Id = user.Id,
				Login = user.Login,
			};
		}

		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[HttpPost]
		[ValidateAntiForgeryToken]
		[Authorize(Roles = RoleAuthorization.PrivilegeAccounterManage)]
		public JsonResult GetUserProfile(int id = 0, bool initialize = false)
		{
			// Forces the transaction read-only for this lookup.
			this.Transaction.IsReadOnly = true;
			UserProfile userProfile = null;
			// initialize true skips the database and returns an empty profile for a "new profile"
			// form. The id is then ignored.
			if (!initialize)
			{
				var profile = this.daoFactory.CreateDaoUserProfile(this.Transaction).Get(id);

				if (profile == null)
				{
					throw new LocalizedException("UserProfiles_UserProfileError_UserProfileIdNotFound", id);
				}

				userProfile = this.CreateUserProfileForUI(profile);
			}
			else
			{
				userProfile = new UserProfile();
			}

			return Json(userProfile, JsonRequestBehavior.AllowGet);
		}

		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[HttpPost]
		[ValidateAntiForgeryToken]
		[Authorize(Roles = RoleAuthorization.PrivilegeAccounterManage)]
		public JsonResult AddUserProfile(int id, string name, string roles)
		{
			// Rejects a create when a profile already has this id or this name, before any role is
			// resolved.
			var daoUserProfile = this.daoFactory.CreateDaoUserProfile(this.Transaction);
			var userProfile = daoUserProfile.Get(id);
			if (userProfile != null)
			{
				throw new LocalizedException("UserProfiles_UserProfileError_UserProfileIdExisting");
			}

			if (daoUserProfile.GetByName(name) != null)
			{
				throw new LocalizedException("UserProfiles_UserProfileError_UserProfileNameExisting");
			}

			var daoRole = this.daoFactory.CreateDaoRole(this.Transaction);
			var accountManager = new AccountManager(null, daoRole, daoUserProfile);
			// roles is JSON mapping profile role keys to levels. Entries at None are dropped, each
			// remaining pair becomes a role name, and blank names or names with no matching role
			// are skipped. An empty object gives a profile with no roles.
			userProfile = new UserProfilePoco()
			{
				Name = name,
				Roles = JsonConvert
					.DeserializeObject<Dictionary<string, UserProfileRoleLevel>>(roles)
					.Where(x => x.Value != UserProfileRoleLevel.None)
					.Select(x => UserProfileRoles.GetRoleName(x.Key, x.Value))
					.Where(x => !String.IsNullOrWhiteSpace(x))
					.Select(x => accountManager.GetRole(x))
					.Where(x => x != null)
					.ToList()
			};

			daoUserProfile.Save(userProfile);
			var newUserProfile = this.CreateUserProfileForUI(userProfile);

			return Json(newUserProfile, JsonRequestBehavior.AllowGet);
		}

		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[HttpPost]
		[ValidateAntiForgeryToken]
		[Authorize(Roles = RoleAuthorization.PrivilegeAccounterManage)]
		public JsonResult EditUserProfile(int id, string name, string roles)
		{
			var daoUserProfile = this.daoFactory.CreateDaoUserProfile(this.Transaction);
			// Renames and re-roles an existing profile and copies the new roles onto every user of
			// that profile. The superadmin profile cannot be changed.
			var userProfile = daoUserProfile.Get(id);
			if (userProfile == null)
			{
				throw new LocalizedException("UserProfiles_UserProfileError_UserProfileIdNotFound", id);
			}

			var userProfileSameName = daoUserProfile.GetByName(name);
			// Keeping the same name is allowed. Taking a name held by another profile is refused.
			if (userProfileSameName != null && userProfileSameName.Id != userProfile.Id)
			{
				throw new LocalizedException("UserProfiles_UserProfileError_UserProfileNameExisting");
			}

			// The check uses the stored name before the rename, so the superadmin profile cannot
			// be renamed away either.
			if (userProfile.Name == "superadmin")
			{
				throw new LocalizedException("UserProfiles_UserProfileError_EditSuperadminUserProfile");
			}

			var daoRole = this.daoFactory.CreateDaoRole(this.Transaction);
			var accountManager = new AccountManager(null, daoRole, daoUserProfile);
			userProfile.Name = name;
			// Same mapping as in AddUserProfile. The resulting list fully replaces the profile's
			// old roles.
			userProfile.Roles = JsonConvert
				.DeserializeObject<Dictionary<string, UserProfileRoleLevel>>(roles)
				.Where(x => x.Value != UserProfileRoleLevel.None)
				.Select(x => UserProfileRoles.GetRoleName(x.Key, x.Value))
				.Where(x => !String.IsNullOrWhiteSpace(x))
				.Select(x => accountManager.GetRole(x))
				.Where(x => x != null)
				.ToList();

			daoUserProfile.Update(userProfile);

			var daoUser = this.daoFactory.CreateDaoUser(this.Transaction);
			var users = daoUser.GetAllFromProfile(userProfile);
			// Users keep their own copy of the role list, so each user of the profile is rewritten
			// with the new roles. A user gets a separate list instance, not the profile's.
			foreach (var user in users)
			{
				user.Roles = userProfile.Roles.ToList();
				daoUser.Update(user);
			}

			var allUsers = users.Select(this.CreateUserForUI).ToArray();
			var profile = this.CreateUserProfileForUI(userProfile, allUsers);

			return Json(profile, JsonRequestBehavior.AllowGet);
		}

		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[HttpPost]
		[ValidateAntiForgeryToken]
		[Authorize(Roles = RoleAuthorization.PrivilegeAccounterManage)]
		public void DeleteUserProfile(int id)
		{
			var daoUserProfile = this.daoFactory.CreateDaoUserProfile(this.Transaction);
			var userProfile = daoUserProfile.Get(id);
			if (userProfile == null)
			{
				throw new LocalizedException("UserProfiles_UserProfileError_UserProfileIdNotFound", id);
			}

			// The superadmin profile and any profile still in use are refused. Users must be moved
			// first, and the error names the profile.
			if (userProfile.Name == "superadmin")
			{
				throw new LocalizedException("UserProfiles_UserProfileError_DeleteSuperadminUserProfile");
			}

			if (daoUserProfile.CountUsers(userProfile) > 0)
			{
				throw new LocalizedException("UserProfiles_UserProfileError_DeleteUserProfileWithUsers", userProfile.Name);
			}

			daoUserProfile.Delete(userProfile);
		}

		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[HttpPost]
		[ValidateAntiForgeryToken]
		[Authorize(Roles = RoleAuthorization.PrivilegeAccounterManage)]
		public JsonResult GetUserProfilesAd()
		{
			this.Transaction.IsReadOnly = true;
			var daoUserProfile = this.daoFactory.CreateDaoUserProfile(this.Transaction);
			// Returns every profile name together with the profile configured for accounts coming
			// from the directory.
			var userProfiles = daoUserProfile.GetAllProfileName();
			var adProfile = DaoManagerConfiguration.GetConfig("default_ad_profile");
			var result = new
			{
				userProfiles = userProfiles,
				profile = adProfile
			};

			return Json(result, JsonRequestBehavior.AllowGet);
		}

		#endregion Panel Options / User Profiles

		#region Panel Options / Notification

		/// <summary>
		/// Permet de charger la vue postant les informations relatives au panel Option / Notification
		/// </summary>
		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[HttpGet]
		[Authorize(Roles = RoleAuthorization.PrivilegeNotification)]
		public ActionResult NotificationSettings()
		{
			// Fills ViewData with the SMTP values and the five group names, then flags whether
			// recipients and SMTP are configured.
			this.LoadSmtpConfigDatas();
			this.LoadEmailGroupNameDatas();
			ViewData["Is_Recipient_Configured"] = true;
			ViewData["Is_SMTP_Configured"] = true;

			//Check if one group of recipient is configure
			if (string.IsNullOrEmpty(DaoManagerConfiguration.GetConfig(ConfigurationManager.MAIL_TO_GROUP1)) &&
				string.IsNullOrEmpty(DaoManagerConfiguration.GetConfig(ConfigurationManager.MAIL_TO_GROUP2)) &&
				string.IsNullOrEmpty(DaoManagerConfiguration.GetConfig(ConfigurationManager.MAIL_TO_GROUP3)) &&
				string.IsNullOrEmpty(DaoManagerConfiguration.GetConfig(ConfigurationManager.MAIL_TO_GROUP4)) &&
				string.IsNullOrEmpty(DaoManagerConfiguration.GetConfig(ConfigurationManager.MAIL_TO_GROUP5)))
			{
				ViewData["Is_Recipient_Configured"] = false;
			}
			//Check if SMPT config is set
			if (string.IsNullOrEmpty(DaoManagerConfiguration.GetConfig("MAIL.SMTP.HOST")) &&
				string.IsNullOrEmpty(DaoManagerConfiguration.GetConfig("MAIL.SMTP.LOGIN")))
			{
				ViewData["Is_SMTP_Configured"] = false;
			}

			// The default sender comes from the web.config appSettings, not from the database.
			ViewData["Mail_Default_From"] = System.Configuration.ConfigurationManager.AppSettings["SaasSMTPFrom"];

			return PartialView();
		}

		/// <summary>
		/// Récupère la liste des email des groupes de destinataire
		/// </summary>
		/// <returns>La liste des email des groupes de destinataire</returns>
		[HttpGet]
		[Authorize(Roles = RoleAuthorization.PrivilegeNotification)]
		public JsonResult GetMailingList(int page, int rows, string sidx, string sord, int gridNumber)
		{
			// An unknown gridNumber gives an empty string and so an empty grid.
			string list = GetMailingListForGroup(gridNumber);
			var totalRecords = 0;
			this.Transaction.DefaultReadOnly = true;

			List<MailJson> mailList = new List<MailJson>();
			if (list != null)
			{
				// Empty entries from leading, trailing or doubled semicolons are dropped. "a;b;"
				// yields two recipients.
				var recipientsList = list.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
				totalRecords = recipientsList.Count;

				// order the list by name
				if (sord == "asc")
				{
					recipientsList = recipientsList.OrderBy(i => i).ToList();
				}
				else
				{
					recipientsList = recipientsList.OrderByDescending(i => i).ToList();
				}

				foreach (var recipient in recipientsList)
				{
					mailList.Add(new MailJson(recipient));
				}
			}

			// Every recipient is returned whatever page is asked. Only the page count uses rows,
			// for example 7 recipients with rows 5 gives 2 pages.
			int total = (int)Math.Ceiling((float)totalRecords / rows);

			// An empty list reports page 0 rather than the requested page.
			if (total == 0)
				page = 0;

			var jsonData = new JsonGrid()
			{
				page = page.ToString(CultureInfo.InvariantCulture),
				records = totalRecords.ToString(CultureInfo.InvariantCulture),
				total = total,
				rows = mailList
			};

			return Json(jsonData, JsonRequestBehavior.AllowGet);
		}

		/// <summary>
		/// Permet d'activer la config SMTP par défaut
		/// </summary>
		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[ValidateAntiForgeryToken]
		[HttpPost]
		[Authorize(Roles = RoleAuthorization.PrivilegeNotification)]
		public ActionResult UseDefaultSmtp(bool useDefaultSmtp)
		{
			try
			{
				DaoManagerConfiguration.SetConfig("MAIL.DEFAULT.CONFIG", useDefaultSmtp.ToString());
				this.daoFactory.CreateDaoManagerConfiguration(this.Transaction).SaveCurrentConfiguration();
			}
			catch (Exception ex)
			{
				Logger.GetLogger(this).Error(ex);
				// Failures are logged and reported as status 500 with an empty description.
				// Success returns an empty body.
				return new HttpStatusCodeResult(500, "");
			}

			return new EmptyResult();
		}

		/// <summary>
		/// Permet de poster les informations concernant le panel SMTPConfiguration
		/// </summary>
		/// <param name="host">Email SMTP Host</param>
		/// <param name="port">Email SMTP Port</param>
		/// <param name="ssl">Email use SSL</param>
		/// <param name="loginSmtp">Email Login</param>
		/// <param name="passwordSmtp">Email SMTP Password</param>
		/// <param name="timeout">Email SMTP timeout</param>
		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[ValidateAntiForgeryToken]
		[HttpPost]
		[Authorize(Roles = RoleAuthorization.PrivilegeNotification)]
		public void SetSMTPConfiguration(string host, string port, bool? ssl, string loginSmtp, string passwordSmtp,
											string timeout, string from)
		{
			int portInteger;
			// A port that is not an integer skips everything. Nothing is stored and no error is
			// raised.
			if (int.TryParse(port, out portInteger))
			{
				int timeoutInInteger;
				// The timeout arrives in seconds and is stored in milliseconds: "30" becomes
				// 30000. Unparseable text falls back to 10000, i.e. 10 seconds.
				// LoadSmtpConfigDatas divides by 1000 for display.
				if (!int.TryParse(timeout, out timeoutInInteger))
				{
					timeoutInInteger = 10000;
				}
				else
				{
					timeoutInInteger *= 1000;
				}

				try
				{
					// A null login or host throws here. The exception is logged, nothing is
					// saved, and the client is told of the error.
					var trimmedLogin = loginSmtp.Trim();
					// A null password keeps the stored one, so the form can be re-saved without
					// retyping it. Any other value, even blank, is trimmed, encrypted and replaces
					// it.
					var trimmedPassword = passwordSmtp?.Trim();
					DaoManagerConfiguration.SetConfig("MAIL.SMTP.HOST", host.Trim());
					DaoManagerConfiguration.SetConfig("MAIL.SMTP.PORT", port);
					// A null ssl stores "False".
					DaoManagerConfiguration.SetConfig("MAIL.SMTP.SSL", (ssl != null && ssl == true).ToString());
					DaoManagerConfiguration.SetConfig("MAIL.SMTP.LOGIN", trimmedLogin);
					if (passwordSmtp != null)
					{
						DaoManagerConfiguration.SetConfig("MAIL.SMTP.PASSWORD", Miletia.Common.Utils.Utils.EncryptPassWord(trimmedPassword));
					}
					DaoManagerConfiguration.SetConfig("MAIL.SMTP.TIMEOUT", timeoutInInteger.ToString());
					// A null from also throws here, after the other keys have been staged but
					// before the save.
					DaoManagerConfiguration.SetConfig("MAIL.FROM", from.Trim());

					this.daoFactory.CreateDaoManagerConfiguration(this.Transaction).SaveCurrentConfiguration();
				}
				catch (Exception e)
				{
					Logger.GetLogger(this).Error(e);
					// Rethrowing after logging makes the client's request fail, so it learns the
					// settings were not saved.
					throw;
				}
			}
		}

		/// <summary>
		/// Permet de poster les informations concernant l'ajout d'un email à un groupe de distribution.
		/// </summary>
		/// <param name="email">Email à ajouter</param>
		/// <param name="groupName">Nom du groupe de distribution</param>
		/// <returns>L'email à ajouter</returns>
		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[ValidateAntiForgeryToken]
		[HttpPost]
		[Authorize(Roles = RoleAuthorization.PrivilegeNotification)]
		public ContentResult AddEmailToGroup(string email, string groupName)
		{
			// Only the five recipient group keys pass GetMailingGroupKey. Other names throw before
			// anything is read or written.
			var realGroupName = GetMailingGroupKey(groupName);
			var currentMailingList = DaoManagerConfiguration.GetConfig(realGroupName);
			// The new address is trimmed and appended followed by a semicolon. "a@x;" plus "b@y"
			// gives "a@x;b@y;". Duplicates are not checked, and a missing list concatenates as
			// empty.
			var newMailingList = email.Trim() + ";";
			currentMailingList = currentMailingList + newMailingList;
			var daoMngConf = this.daoFactory.CreateDaoManagerConfiguration(this.Transaction);
			DaoManagerConfiguration.SetConfig(realGroupName, currentMailingList);
			daoMngConf.SaveCurrentConfiguration();

			// Echoes the email as posted, before trimming.
			return Content(email, "text/plain");
		}

		/// <summary>
		/// Returns the configuration key of a recipient group (MAIL.TO.GROUP1 to MAIL.TO.GROUP5)
		/// </summary>
		private static string GetMailingGroupKey(string groupName)
		{
			// Underscores become dots, so "MAIL_TO_GROUP3" matches "MAIL.TO.GROUP3". The match
			// ignores case but returns the caller's text as converted. A null name matches nothing
			// and throws.
			var realGroupName = groupName?.Replace("_", ".");
			for (int i = 1; i <= 5; i++)
			{
				if (string.Equals(realGroupName, "MAIL.TO.GROUP" + i, StringComparison.OrdinalIgnoreCase))
				{
					return realGroupName;
				}
			}

			throw new ArgumentException("Unknown recipient group", "groupName");
		}

		/// <summary>
		/// Permet de poster les informations concernant la personnalisation de la notification.
		/// </summary>
		/// <param name="groupId">Numéro du groupe</param>
		/// <param name="groupName">Nom du groupe</param>
		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[ValidateAntiForgeryToken]
		[HttpPost]
		[Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
		public void SetNotificationCustomization(int groupId, string groupName)
		{
			var daoMngConf = this.daoFactory.CreateDaoManagerConfiguration(this.Transaction);
			// Only group ids 1 to 5 set a name. Any other id changes nothing, but the
			// configuration is still saved.
			switch (groupId)
			{
				case 1: DaoManagerConfiguration.SetConfig(ConfigNames.MailToGroup1Name, groupName); break;
				case 2: DaoManagerConfiguration.SetConfig(ConfigNames.MailToGroup2Name, groupName); break;
				case 3: DaoManagerConfiguration.SetConfig(ConfigNames.MailToGroup3Name, groupName); break;
				case 4: DaoManagerConfiguration.SetConfig(ConfigNames.MailToGroup4Name, groupName); break;
				case 5: DaoManagerConfiguration.SetConfig(ConfigNames.MailToGroup5Name, groupName); break;
				default: break;
			}

			daoMngConf.SaveCurrentConfiguration();
		}

		/// <summary>
		/// Permet de retirer un email d'un groupe de distribution
		/// </summary>
		/// <param name="email">Email à supprimer</param>
		/// <param name="groupName">Nom du groupe</param>
		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[ValidateAntiForgeryToken]
		[HttpPost]
		[Authorize(Roles = RoleAuthorization.PrivilegeNotification)]
		public void RemoveEmailFromGroup(string email, string groupName)
		{
			var realGroupName = GetMailingGroupKey(groupName);
			var finalMailingList = DaoManagerConfiguration.GetConfig(realGroupName);
			// Leading semicolons are dropped first, so the list starts with an address.
			finalMailingList = finalMailingList.TrimStart(';');
			// Finds the first occurrence of the text. At index 0 the address and the semicolon
			// after it are removed, and elsewhere the semicolon before it and the address are
			// removed. In "a@x;b@y;", removing "b@y" (index 4) deletes ";b@y" and leaves "a@x;".
			// An address not found leaves the list unchanged.
			var emailPositionToDelete = finalMailingList.IndexOf(email);
			if (emailPositionToDelete == 0)
			{
				finalMailingList = finalMailingList.Remove(emailPositionToDelete, email.Length + 1);
			}
			else if (emailPositionToDelete > 0)
			{
				finalMailingList = finalMailingList.Remove(emailPositionToDelete - 1, email.Length + 1);
			}

			var daoMngConf = this.daoFactory.CreateDaoManagerConfiguration(this.Transaction);
			DaoManagerConfiguration.SetConfig(realGroupName, finalMailingList);
			daoMngConf.SaveCurrentConfiguration();
		}

		/// <summary>
		/// Permet de poster les informations concernant la configuration SMTP
		/// </summary>
		/// <param name="host">Email SMTP Host</param>
		/// <param name="port">Email SMTP Port</param>
		/// <param name="ssl">Email use SSL</param>
		/// <param name="loginSmtp">Email Login</param>
		/// <param name="passwordSmtp">Email SMTP Password</param>
		/// <param name="timeout">Email SMTP timeout</param>
		/// <param name="from">Email From</param>
		/// <returns>true if test succesfull otherwise a string containing the exception message</returns>
		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[ValidateAntiForgeryToken]
		[HttpPost]
		[Authorize(Roles = RoleAuthorization.PrivilegeNotification)]
		public string TestSMTPConfiguration(string host, string port, bool? ssl, string loginSmtp, string passwordSmtp,
											string timeout, string from)
		{
			// Each field is checked in turn, and the first invalid one returns its localized
			// message instead of sending mail.
			if (string.IsNullOrWhiteSpace(host))
			{
				return Localization.Instance["SmtpConfiguration_EmptyHostAddress"];
			}

			ushort portInteger;
			// The port must fit an unsigned 16-bit value, 0 to 65535. Negative or larger numbers
			// are rejected.
			if (!ushort.TryParse(port, out portInteger))
			{
				return Localization.Instance["SmtpConfiguration_InvalidPortNumber"];
			}

			if (string.IsNullOrWhiteSpace(loginSmtp))
			{
				return Localization.Instance["SmtpConfiguration_EmptyLogin"];
			}

			uint timeoutInInteger;
			// The timeout is taken in whole seconds and multiplied by 1000 below. "30" gives
			// 30000.
			if (!uint.TryParse(timeout, out timeoutInInteger))
			{
				return Localization.Instance["SmtpConfiguration_InvalidTimeout"];
			}

			if (string.IsNullOrWhiteSpace(from))
			{
				return Localization.Instance["SmtpConfiguration_EmptySenderEmail"];
			}

			// A blank password tests with the stored encrypted password, so a saved setup can be
			// tested without retyping it. Otherwise the typed password is encrypted the same way
			// SetSMTPConfiguration stores it.
			string encryptedPassword = string.IsNullOrWhiteSpace(passwordSmtp) ? DaoManagerConfiguration.GetConfig("MAIL.SMTP.PASSWORD").Trim()
																			   : Miletia.Common.Utils.Utils.EncryptPassWord(passwordSmtp.Trim());
			string trimmedLogin = loginSmtp.Trim();
			try
			{
				var agent = this.daoFactory.CreateDaoAgent(this.Transaction).GetManager();
				// The test mail goes to the login address, not to the sender or any recipient
				// group. Its subject carries the manager's machine name.
				MailSendModel mailToSend = new MailSendModel()
				{
					Subject = string.Format(Localization.Instance["SMTP_Configuration_Test_EmailSubject"], agent.MachineName),
					Html = true,
					To = new List<string> { trimmedLogin },
					Body = Localization.Instance["SMTP_Configuration_Test_EmailBody"],
				};
				SmtpConfiguration smtpConfig = new SmtpConfiguration()
				{
					Host = host.Trim(),
					Port = portInteger,
					UseSsl = ssl ?? default(bool),
					Login = trimmedLogin,
					EncryptedPassword = encryptedPassword,
					Timeout = timeoutInInteger * 1000,
					Sender = from.Trim()
				};
				Miletia.Common.Manager.MailUtils.SendMail(mailToSend, smtpConfig);
				// The literal string "true" signals success. Any failure returns the exception's
				// message as plain text.
				return "true";
			}
			catch (Exception e)
			{
				return e.Message;
			}
		}

		#endregion Panel Options / Notification

		#region Panel Options / Tags Customization

		/// <summary>
		/// Permet de charger la vue postant les informations relatives au panel Option / Customization
		/// </summary>
		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[HttpGet]
		[Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
		public ActionResult TagsCustomization()
		{
			var daoLocalization = this.daoFactory.CreateDaoLocalization(this.Transaction);
			// Each call copies one stored tag name into ViewData under the view's key. A missing
			// tag shows as an empty string.
			SetCustomizationTag(daoLocalization, "Customization_Tag1", "Tag1");
			SetCustomizationTag(daoLocalization, "Customization_Tag2", "Tag2");
			SetCustomizationTag(daoLocalization, "Customization_Tag3", "Tag3");
			SetCustomizationTag(daoLocalization, "Customization_Tag4", "Tag4");
			SetCustomizationTag(daoLocalization, "Customization_Tag5", "Tag5");
			SetCustomizationTag(daoLocalization, "Customization_TagAuto1", "TagAuto1");
			SetCustomizationTag(daoLocalization, "Customization_TagAuto2", "TagAuto2");
			SetCustomizationTag(daoLocalization, "Customization_TagAuto3", "TagAuto3");
			SetCustomizationTag(daoLocalization, "Customization_TagAuto4", "TagAuto4");
			SetCustomizationTag(daoLocalization, "Customization_TagAuto5", "TagAuto5");

			return PartialView();
		}

		/// <summary>
		/// Permet de poster les informations concernant la personnalisation des tags.
		/// </summary>
		/// <param name="tag1">Nom du tag 1</param>
		/// <param name="tag2">Nom du tag 2</param>
		/// <param name="tag3">Nom du tag 3</param>
		/// <param name="tag4">Nom du tag 4</param>
		/// <param name="tag5">Nom du tag 5</param>
		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[ValidateAntiForgeryToken]
		[HttpPost]
		[Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
		public JsonResult SetCustomizationTags(string tag1, string tag2, string tag3, string tag4, string tag5,
		                                       string tagauto1, string tagauto2, string tagauto3, string tagauto4, string tagauto5)
		{
			// Names the request thread before the updates.
			Miletia.Common.Utils.Utils.SetThreadName("Request_SetCustomizationTags");
			var daoLocalization = this.daoFactory.CreateDaoLocalization(this.Transaction);
			bool updated = false;

			// The non-short-circuit |= evaluates every call, so all keys are written even after an
			// earlier one reported a change. Each tag value is written under several localization
			// keys so every screen that shows it gets the new name.
			updated |= UpdateCustomizationTag(daoLocalization, "Tag1", tag1);
			updated |= UpdateCustomizationTag(daoLocalization, "DeviceConfiguration_TagInventory_Tag1", tag1);
			updated |= UpdateCustomizationTag(daoLocalization, "QueryAgent_Tag1", tag1);
			updated |= UpdateCustomizationTag(daoLocalization, "Tag2", tag2);
			updated |= UpdateCustomizationTag(daoLocalization, "DeviceConfiguration_TagInventory_Tag2", tag2);
			updated |= UpdateCustomizationTag(daoLocalization, "QueryAgent_Tag2", tag2);
			updated |= UpdateCustomizationTag(daoLocalization, "Tag3", tag3);
			updated |= UpdateCustomizationTag(daoLocalization, "DeviceConfiguration_TagInventory_Tag3", tag3);
			updated |= UpdateCustomizationTag(daoLocalization, "QueryAgent_Tag3", tag3);
			updated |= UpdateCustomizationTag(daoLocalization, "Tag4", tag4);
			updated |= UpdateCustomizationTag(daoLocalization, "DeviceConfiguration_TagInventory_Tag4", tag4);
			updated |= UpdateCustomizationTag(daoLocalization, "QueryAgent_Tag4", tag4);
			updated |= UpdateCustomizationTag(daoLocalization, "Tag5", tag5);
			updated |= UpdateCustomizationTag(daoLocalization, "DeviceConfiguration_TagInventory_Tag5", tag5);
			updated |= UpdateCustomizationTag(daoLocalization, "QueryAgent_Tag5", tag5);

			updated |= UpdateCustomizationTag(daoLocalization, "TagAuto1", tagauto1);
			updated |= UpdateCustomizationTag(daoLocalization, "DeviceConfiguration_TagInventory_TagAuto1", tagauto1);
			updated |= UpdateCustomizationTag(daoLocalization, "DeviceConfiguration_TagInventory_TagAuto1_Multi", tagauto1);
			updated |= UpdateCustomizationTag(daoLocalization, "QueryAgent_TagAuto1", tagauto1);
			updated |= UpdateCustomizationTag(daoLocalization, "TagAuto2", tagauto2);
			updated |= UpdateCustomizationTag(daoLocalization, "DeviceConfiguration_TagInventory_TagAuto2", tagauto2);
			updated |= UpdateCustomizationTag(daoLocalization, "DeviceConfiguration_TagInventory_TagAuto2_Multi", tagauto2);
			updated |= UpdateCustomizationTag(daoLocalization, "QueryAgent_TagAuto2", tagauto2);
			updated |= UpdateCustomizationTag(daoLocalization, "TagAuto3", tagauto3);
			updated |= UpdateCustomizationTag(daoLocalization, "DeviceConfiguration_TagInventory_TagAuto3", tagauto3);
			updated |= UpdateCustomizationTag(daoLocalization, "DeviceConfiguration_TagInventory_TagAuto3_Multi", tagauto3);
			updated |= UpdateCustomizationTag(daoLocalization, "QueryAgent_TagAuto3", tagauto3);
			updated |= UpdateCustomizationTag(daoLocalization, "TagAuto4", tagauto4);
			updated |= UpdateCustomizationTag(daoLocalization, "DeviceConfiguration_TagInventory_TagAuto4", tagauto4);
			updated |= UpdateCustomizationTag(daoLocalization, "DeviceConfiguration_TagInventory_TagAuto4_Multi", tagauto4);
			updated |= UpdateCustomizationTag(daoLocalization, "QueryAgent_TagAuto4", tagauto4);
			updated |= UpdateCustomizationTag(daoLocalization, "TagAuto5", tagauto5);
			updated |= UpdateCustomizationTag(daoLocalization, "DeviceConfiguration_TagInventory_TagAuto5", tagauto5);
			updated |= UpdateCustomizationTag(daoLocalization, "DeviceConfiguration_TagInventory_TagAuto5_Multi", tagauto5);
			updated |= UpdateCustomizationTag(daoLocalization, "QueryAgent_TagAuto5", tagauto5);

			Dictionary<string, object> result = new Dictionary<string, object>();
			// "result" holds a pair of the changed flag and a localized message. The tag values
			// are added only when something changed.
			result.Add("result", new KeyValuePair<object, string>(updated, Localization.Instance["Customization_Tags_Result"]));
			if (updated)
			{
				// Only the plain and DeviceConfiguration keys are echoed back. The QueryAgent and
				// _Multi keys are written but not returned.
				result.Add("Tag1", tag1);
				result.Add("DeviceConfiguration_TagInventory_Tag1", tag1);
				result.Add("Tag2", tag2);
				result.Add("DeviceConfiguration_TagInventory_Tag2", tag2);
				result.Add("Tag3", tag3);
				result.Add("DeviceConfiguration_TagInventory_Tag3", tag3);
				result.Add("Tag4", tag4);
				result.Add("DeviceConfiguration_TagInventory_Tag4", tag4);
				result.Add("Tag5", tag5);
				result.Add("DeviceConfiguration_TagInventory_Tag5", tag5);

				result.Add("TagAuto1", tagauto1);
				result.Add("DeviceConfiguration_TagInventory_TagAuto1", tagauto1);
				result.Add("TagAuto2", tagauto2);
				result.Add("DeviceConfiguration_TagInventory_TagAuto2", tagauto2);
				result.Add("TagAuto3", tagauto3);
				result.Add("DeviceConfiguration_TagInventory_TagAuto3", tagauto3);
				result.Add("TagAuto4", tagauto4);
				result.Add("DeviceConfiguration_TagInventory_TagAuto4", tagauto4);
				result.Add("TagAuto5", tagauto5);
				result.Add("DeviceConfiguration_TagInventory_TagAuto5", tagauto5);

				// Localizations reload and groups refresh only after commit, so they pick up the
				// saved names.
				this.Transaction.TransactionCommitted += () =>
				{
					Localization.Instance.ReloadExtensionLocalizations(LocalizationManager.Instance);
					this._asyncEngine.RefreshGroups();
				};
			}

			return Json(result);
		}

		/// <summary>
		/// Update the tag {tagKey} in the database
		/// </summary>
		private static bool UpdateCustomizationTag(DaoLocalization daoLocalization, string tagKey, string tagValue)
		{
			if (daoLocalization == null)
			{
				throw new ArgumentNullException("daoLocalization");
			}

			if (string.IsNullOrWhiteSpace(tagKey))
			{
				throw new ArgumentNullException("tagKey");
			}

			// Returns true when it inserts a missing key or changes a value, and false when the
			// stored value already matches.
			var item = daoLocalization.GetByKey(tagKey, null);
			if (item == null)
			{
				// A missing key is always inserted, even when tagValue is null or empty, and
				// counts as a change.
				item = new LocalizationPoco()
				{
					ItemKey = tagKey,
					ItemValue = tagValue
				};
				daoLocalization.Save(item);
				return true;
			}

			if (item.ItemValue == tagValue)
				return false;

			item.ItemValue = tagValue;
			daoLocalization.Update(item);
			return true;
		}

		/// <summary>
		/// Récupére le tag de la base pour l'envoyer à la view
		/// </summary>
		/// <param name="tagView">Le nom utilisé dans la view</param>
		/// <param name="tagKey">Le tag de la base</param>
		private void SetCustomizationTag(DaoLocalization daoLocalization, string tagView, string tagKey)
		{
			// Missing tags display as an empty string rather than leaving the ViewData key unset.
			string tagValue = "";
			var tag = daoLocalization.GetByKey(tagKey, null);
			if (tag != null)
			{
				tagValue = tag.ItemValue;
			}

			ViewData[tagView] = tagValue;
		}

		#endregion Panel Options / Tags Customization

		#region Panel Options / Maintenance

		/// <summary>
		/// Permet de charger la vue postant les informations relatives au panel Option / Maintenance
		/// </summary>
		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[HttpGet]
		[Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
		public ActionResult Maintenance()
		{
			// The same model builder feeds the view and the error reply of SetCleanConfiguration.
			var model = GetCleanupConfiguration();
			return PartialView(model);
		}

		[ValidateAntiForgeryToken]
		[HttpPost]
		[Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
		public JsonResult SetCleanConfiguration(string configuration)
		{
			bool result = false;
			MaintenanceConfigurationModel configModel = null;
			string errorMessage = null;
			DateTime nextCleanTime;
			try
			{
				JavaScriptSerializer jss = new JavaScriptSerializer();
				var config = jss.Deserialize<MaintenanceConfigurationModel>(configuration);
				// A null deserialization stores nothing and replies success false with no data and
				// no error message.
				if (config != null)
				{
					var daoMngConf = this.daoFactory.CreateDaoManagerConfiguration(this.Transaction);
					daoMngConf.LoadOrReloadConfiguration(); // Make sure db configurations are loaded

					// Stored as hours and minutes with the invariant culture. A TimeSpan of 02:30
					// becomes "2:30", and any days part is not written.
					DaoManagerConfiguration.SetConfig("clean_time", config.CleanTime.ToString(@"h\:mm", CultureInfo.InvariantCulture));
					DaoManagerConfiguration.SetConfig("clean_notification_max_days", config.CleanNotificationMaxDays);

					DaoManagerConfiguration.SetConfig("clean_monitoring", config.Monitoring.CleanMonitoring);
					DaoManagerConfiguration.SetConfig("clean_alert_max_days", config.Monitoring.CleanAlertMaxDays);
					DaoManagerConfiguration.SetConfig("clean_lowlevel_alerts", config.Monitoring.CleanLowLevelAlerts);
					DaoManagerConfiguration.SetConfig("clean_mediumlevel_alerts", config.Monitoring.CleanMediumLevelAlerts);
					DaoManagerConfiguration.SetConfig("clean_highlevel_alerts", config.Monitoring.CleanHighLevelAlerts);
					DaoManagerConfiguration.SetConfig("clean_deletedrule_alerts", config.Monitoring.CleanDeletedRuleAlerts);
					DaoManagerConfiguration.SetConfig("clean_acked_alerts", config.Monitoring.CleanAckedAlerts);

					DaoManagerConfiguration.SetConfig("clean_inventories", config.Inventory.CleanInventories);
					DaoManagerConfiguration.SetConfig("clean_inventory_max_days", config.Inventory.CleanInventoryMaxDays);
					DaoManagerConfiguration.SetConfig("clean_obsolete_inventories", config.Inventory.CleanObsoleteInventories);

					DaoManagerConfiguration.SetConfig("clean_tasks", config.Tasks.CleanTasks);
					DaoManagerConfiguration.SetConfig("clean_task_max_days", config.Tasks.CleanTaskMaxDays);
					DaoManagerConfiguration.SetConfig("clean_hidden_tasks", config.Tasks.CleanHiddenTasks);
					DaoManagerConfiguration.SetConfig("clean_acked_tasks", config.Tasks.CleanAckedTasks);
					DaoManagerConfiguration.SetConfig("clean_ended_tasks", config.Tasks.CleanEndedTasks);
					DaoManagerConfiguration.SetConfig("clean_notpersisted_tasks", config.Tasks.CleanNotPersistedTasks);
					DaoManagerConfiguration.SetConfig("clean_failed_tasks", config.Tasks.CleanFailedTasks);
					DaoManagerConfiguration.SetConfig("clean_partialfailed_tasks", config.Tasks.CleanPartialFailedTasks);
					DaoManagerConfiguration.SetConfig("clean_stopped_tasks", config.Tasks.CleanStoppedTasks);
					DaoManagerConfiguration.SetConfig("clean_obsolete_tasks", config.Tasks.CleanObsoleteTasks);

					daoMngConf.SaveCurrentConfiguration();
					// The commit happens here, before UpdateNextCleanTime runs below.
					this.Transaction.Commit();

					result = true;
					configModel = config;
				}
			}
			catch (Exception e)
			{
				// Unable to retrieve all relative configuration for Cleanup, return default value
				configModel = this.GetCleanupConfiguration();
				errorMessage = e.Message;
			}

			// Runs on success and on failure. It recomputes the cleaner's next run and returns
			// that time to the client.
			Global.Instance.GetEngine<DatabaseCleaner>().UpdateNextCleanTime(out nextCleanTime);
			return Json(new { success = result, data = configModel, error = errorMessage, nextCleanTime = nextCleanTime }, JsonRequestBehavior.AllowGet);
		}

		private void LoadSmtpConfigDatas()
		{
			int timeout;
			// The stored timeout is in milliseconds and is shown in seconds: 30000 shows as 30. A
			// missing or invalid value shows 10.
			if (!int.TryParse(DaoManagerConfiguration.GetConfig("MAIL.SMTP.TIMEOUT"), out timeout))
			{
				timeout = 10; //by default we have 10 s
			}
			else
			{
				timeout = timeout / 1000;
			}

			ViewData["Mail_Host"] = DaoManagerConfiguration.GetConfig("MAIL.SMTP.HOST");
			ViewData["Mail_Port"] = DaoManagerConfiguration.GetConfig("MAIL.SMTP.PORT");
			ViewData["Mail_SSL"] = DaoManagerConfiguration.GetConfig("MAIL.SMTP.SSL");
			ViewData["Mail_Login"] = DaoManagerConfiguration.GetConfig("MAIL.SMTP.LOGIN");
			// Only whether a password is stored goes to the view, never the password itself.
			ViewData["Mail_IsPwdSet"] = !string.IsNullOrWhiteSpace(DaoManagerConfiguration.GetConfig("MAIL.SMTP.PASSWORD"));
			ViewData["Mail_TimeOut"] = timeout.ToString();
			ViewData["Mail_From"] = DaoManagerConfiguration.GetConfig("MAIL.FROM");
		}

		private void LoadEmailGroupNameDatas()
		{
			// Each group shows its custom name or, when none is set, the localized default. The
			// result is HTML-encoded before it goes to the view. The same logic repeats for groups
			// 2 to 5.
			ViewData["Customization_Notification1"] = Encoder.HtmlEncode(string.IsNullOrEmpty(DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup1Name)) ? Localization.Instance["Mail_Grouping_Group1"] : DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup1Name));
			ViewData["Customization_Notification2"] = Encoder.HtmlEncode(string.IsNullOrEmpty(DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup2Name)) ? Localization.Instance["Mail_Grouping_Group2"] : DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup2Name));
			ViewData["Customization_Notification3"] = Encoder.HtmlEncode(string.IsNullOrEmpty(DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup3Name)) ? Localization.Instance["Mail_Grouping_Group3"] : DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup3Name));
			ViewData["Customization_Notification4"] = Encoder.HtmlEncode(string.IsNullOrEmpty(DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup4Name)) ? Localization.Instance["Mail_Grouping_Group4"] : DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup4Name));
			ViewData["Customization_Notification5"] = Encoder.HtmlEncode(string.IsNullOrEmpty(DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup5Name)) ? Localization.Instance["Mail_Grouping_Group5"] : DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup5Name));
		}

		private string GetMailingListForGroup(int groupNumber)
		{
			// Group numbers outside 1 to 5 return an empty string.
			var list = "";
			switch (groupNumber)
			{
				case 1: list = DaoManagerConfiguration.GetConfig(ConfigurationManager.MAIL_TO_GROUP1); break;
				case 2: list = DaoManagerConfiguration.GetConfig(ConfigurationManager.MAIL_TO_GROUP2); break;
				case 3: list = DaoManagerConfiguration.GetConfig(ConfigurationManager.MAIL_TO_GROUP3); break;
				case 4: list = DaoManagerConfiguration.GetConfig(ConfigurationManager.MAIL_TO_GROUP4); break;
				case 5: list = DaoManagerConfiguration.GetConfig(ConfigurationManager.MAIL_TO_GROUP5); break;
				default: break;
			}

			return list;
		}

		private MaintenanceConfigurationModel GetCleanupConfiguration()
		{
			// Reloads the configuration so the values read below reflect the database.
			this.daoFactory.CreateDaoManagerConfiguration(this.Transaction).LoadOrReloadConfiguration(); // Make sure db configurations are loaded

			// clean_time is parsed with the same "h:mm" format SetCleanConfiguration writes and
			// falls back to zero when it cannot be read. Boolean flags default to false.
			DaoManagerConfiguration.GetConfig("clean_time", out TimeSpan cleanTime, value => TimeSpan.Zero, @"h\:mm");
			DaoManagerConfiguration.GetConfig("clean_notification_max_days", out int cleanNotificationMaxDays);

			DaoManagerConfiguration.GetConfig("clean_monitoring", out bool cleanMonitoring, false);
			DaoManagerConfiguration.GetConfig("clean_alert_max_days", out int cleanAlertMaxDays);
			DaoManagerConfiguration.GetConfig("clean_lowlevel_alerts", out bool cleanLowLevelAlerts, false);
			DaoManagerConfiguration.GetConfig("clean_mediumlevel_alerts", out bool cleanMediumLevelAlerts, false);
			DaoManagerConfiguration.GetConfig("clean_highlevel_alerts", out bool cleanHighLevelAlerts, false);
			DaoManagerConfiguration.GetConfig("clean_deletedrule_alerts", out bool cleanDeletedRuleAlerts, false);
			DaoManagerConfiguration.GetConfig("clean_acked_alerts", out bool cleanAckedAlerts, false);

			DaoManagerConfiguration.GetConfig("clean_inventories", out bool cleanInventories, false);
			DaoManagerConfiguration.GetConfig("clean_inventory_max_days", out int cleanInventoryMaxDays);
			DaoManagerConfiguration.GetConfig("clean_obsolete_inventories", out bool cleanObsoleteInventories, false);

			DaoManagerConfiguration.GetConfig("clean_tasks", out bool cleanTasks, false);
			DaoManagerConfiguration.GetConfig("clean_task_max_days", out int cleanTaskMaxDays);
			DaoManagerConfiguration.GetConfig("clean_hidden_tasks", out bool cleanHiddenTasks, false);
			DaoManagerConfiguration.GetConfig("clean_acked_tasks", out bool cleanAckedTasks, false);
			DaoManagerConfiguration.GetConfig("clean_ended_tasks", out bool cleanEndedTasks, false);
			DaoManagerConfiguration.GetConfig("clean_notpersisted_tasks", out bool cleanNotPersistedTasks, false);
			DaoManagerConfiguration.GetConfig("clean_failed_tasks", out bool cleanFailedTasks, false);
			DaoManagerConfiguration.GetConfig("clean_partialfailed_tasks", out bool cleanPartialFailedTasks, false);
			DaoManagerConfiguration.GetConfig("clean_stopped_tasks", out bool cleanStoppedTasks, false);
			DaoManagerConfiguration.GetConfig("clean_obsolete_tasks", out bool cleanObsoleteTasks, false);

			// Retrieve the configuration necessary for Display
			return new MaintenanceConfigurationModel()
			{
				Files = DatabaseUtils.GetDatabaseFilesInfo(this.Transaction) ?? new List<DatabaseFile>(),
				Tables = DatabaseUtils.GetDatabaseTablesInfo(this.Transaction) ?? new List<DatabaseTable>(),
				Server = DatabaseUtils.GetServerInfo(this.Transaction),
				CleanTime = cleanTime,
				CleanNotificationMaxDays = cleanNotificationMaxDays,
				Monitoring = new CleanMonitoringModel()
				{
					CleanMonitoring = cleanMonitoring,
					CleanAlertMaxDays = cleanAlertMaxDays,
					CleanLowLevelAlerts = cleanLowLevelAlerts,
					CleanMediumLevelAlerts = cleanMediumLevelAlerts,
					CleanHighLevelAlerts = cleanHighLevelAlerts,
					CleanDeletedRuleAlerts = cleanDeletedRuleAlerts,
					CleanAckedAlerts = cleanAckedAlerts
				},
				Inventory = new CleanInventoryModel()
				{
					CleanInventories = cleanInventories,
					CleanInventoryMaxDays = cleanInventoryMaxDays,
					CleanObsoleteInventories = cleanObsoleteInventories
				},
				Tasks = new CleanTasksModel()
				{
					CleanTasks = cleanTasks,
					CleanTaskMaxDays = cleanTaskMaxDays,
					CleanHiddenTasks = cleanHiddenTasks,
					CleanAckedTasks = cleanAckedTasks,
					CleanEndedTasks = cleanEndedTasks,
					CleanNotPersistedTasks = cleanNotPersistedTasks,
					CleanFailedTasks = cleanFailedTasks,
					CleanPartialFailedTasks = cleanPartialFailedTasks,
					CleanStoppedTasks = cleanStoppedTasks,
					CleanObsoleteTasks = cleanObsoleteTasks
				}
			};
		}

		#endregion Panel Options / Maintenance

		private X509Certificate2[] GetCertificates()
		{
			var certificates = new List<X509Certificate2>();
			X509Store store = null;
			try
			{
				// Reads the local machine's personal store read-only. A failure is logged and
				// yields whatever was collected so far, possibly nothing, instead of throwing.
				store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
				store.Open(OpenFlags.ReadOnly);

				foreach (X509Certificate2 certificate in store.Certificates)
				{
					certificates.Add(certificate);
				}
			}
			catch (Exception ex)
			{
				Logger.GetLogger(this).Error(ex);
			}
			finally
			{
				// The store is closed in every case, including when opening it failed.
				store?.Close();
			}

			return certificates.ToArray();
		}

		private void InitInfo()
		{
			bool setup;
			// An unparseable or missing value leaves setup false.
			bool.TryParse(DaoManagerConfiguration.GetConfig("DEVICESLIST.SHOWEXEMPLES"), out setup);

			ViewData["external_address"] = DaoManagerConfiguration.GetDns();
			ViewData["setting_tmpfolder"] = DaoManagerConfiguration.GetConfig("folder_tmp");
			ViewData["setting_certificatenumber"] = DaoManagerConfiguration.GetConfig("certificate_serialnumber");
			ViewData["authentication_mode"] = DaoManagerConfiguration.GetConfig("authentication_mode");
			ViewData["authentication_ldap_server"] = DaoManagerConfiguration.GetConfig("authentication_ldap_server");
			ViewData["authentication_create_account"] = DaoManagerConfiguration.GetConfig("authentication_create_account");
			ViewData["setting_hiddenTasks"] = this.LoggedUser.ShowHiddenTasks;
			ViewData["setting_defaultDevicesList"] = setup;
			ViewData["authentication_ldap_groups"] = DaoManagerConfiguration.GetConfig("authentication_group_access");
			ViewData["authentication_2fa_required"] = ConfigurationManager.Is2FaRequired();
			ViewData["authentification_groupsenable"] = DaoManagerConfiguration.GetConfig("authentication_group_enable");
		}

		private void CalculatePulseInfo()
		{
			// int.Parse throws when pulse_custom is missing or not a number, which fails the
			// Settings view.
			int customMode = int.Parse(DaoManagerConfiguration.GetConfig("pulse_custom"));
			string value = DaoManagerConfiguration.GetConfig("pulse_custom_value");
			string mode = DaoManagerConfiguration.GetConfig("pulse_frequency_mode");
			var pulse = new PulseValueJson() { Result = null };
			// setValue false only prepares display values and leaves pulse_frequency alone. It
			// still stages pulse_frequency_unenrolled.
			CalculateFrequencyToShow(mode, Convert.ToBoolean(customMode), value, pulse, false);

			ViewData["setting_pulseCustom"] = customMode;
			ViewData["setting_pulsefreq"] = mode;
		}

		private void CalculateFrequencyToShow(string mode, bool customMode, string customValue, PulseValueJson pulseUpdate, bool setValue)
		{
			// customValue arrives in seconds and leaves in minutes: "900" becomes "15".
			// Non-numeric text makes int.Parse throw.
			customValue = (int.Parse(customValue) / 60).ToString();

			LicenseUsage licenseUsage = LicenseUtils.GetLicenseUsage(this.daoFactory, this.Transaction);
			int countSocketConnectedAgent = daoFactory.CreateDaoLastPulse(this.Transaction).CountMqttConnectedAndOnline();
			// Channels are the licensed non-Android devices not already on MQTT, plus one. For
			// example 1000 licensed, 200 Android and 300 connected give 501.
			int totalChannel = (licenseUsage.LicensedDevices - licenseUsage.LicensedAndroidDevices) - countSocketConnectedAgent + 1;

			// Integer percentages of the channel count: with 501 channels, reactive is 75,
			// standard 110 and eco 150. The unenrolled value is 30% of all devices, so 1200
			// devices give 360.
			int reactifBase = (totalChannel * 15) / 100;
			int standardBase = (totalChannel * 22) / 100;
			int ecoBase = (totalChannel * 30) / 100;
			int freqforUnenrolled = (licenseUsage.TotalDevices * 30) / 100;

			// The display strings go through FormatPulseTime, which raises anything under 300 to
			// 300. The three examples above all display as "5m".
			string reactif = FormatPulseTime(reactifBase, false);
			string standard = FormatPulseTime(standardBase, false);
			string eco = FormatPulseTime(ecoBase, false);

			int customValueInt;
			// In custom mode with saving on, pulse_frequency takes the custom minutes. A custom
			// value above the unenrolled frequency pushes it to the custom value plus 10%: 400
			// gives 440.
			if (customMode && setValue && int.TryParse(customValue, out customValueInt))
			{
				DaoManagerConfiguration.SetConfig("pulse_frequency", customValue);
				if (customValueInt > freqforUnenrolled)
				{
					freqforUnenrolled = customValueInt + ((customValueInt * 10) / 100); //reprendre la valeur custom + 10%
				}
			}
			else if (setValue)
			{
				int typeInt;
				int.TryParse(mode, out typeInt);
				switch (typeInt)
				{
					case 0:
						// Each preset stores its base value with a floor of 5. A base of 3 stores
						// "5", and a base of 75 stores "75".
						DaoManagerConfiguration.SetConfig("pulse_frequency", reactifBase > 5 ? reactifBase.ToString() : (5).ToString());
						break;
					case 1:
						DaoManagerConfiguration.SetConfig("pulse_frequency", standardBase > 5 ? standardBase.ToString() : (5).ToString());
						break;
					case 2:
						DaoManagerConfiguration.SetConfig("pulse_frequency", ecoBase > 5 ? ecoBase.ToString() : (5).ToString());
						break;
					default:
						break;
				}
			}

			// The unenrolled frequency also has a floor of 5 and is staged on every call, whether
			// saving or only displaying.
			DaoManagerConfiguration.SetConfig("pulse_frequency_unenrolled", freqforUnenrolled > 5 ? freqforUnenrolled.ToString() : (5).ToString());

			pulseUpdate.Reactif = string.Format(Localization.Instance["Setting_Pulse_Frequency_Range"], reactif);
			pulseUpdate.Standard = string.Format(Localization.Instance["Setting_Pulse_Frequency_Range"], standard);
			pulseUpdate.Eco = string.Format(Localization.Instance["Setting_Pulse_Frequency_Range"], eco);
			// Custom shows the custom minutes in custom mode, otherwise the stored
			// pulse_frequency.
			pulseUpdate.Custom = customMode ? customValue : DaoManagerConfiguration.GetConfig("pulse_frequency");

			ViewData["update_pulsefreq"] = pulseUpdate;
		}

		private string FormatPulseTime(int timeInSec, bool longText = false)
		{
			// Inputs under 300 seconds are raised to 300, so the result is never below five
			// minutes.
			int intTimeInSec = timeInSec >= 300 ? timeInSec : 300;
			string timeInStr = (longText ? "" + intTimeInSec + " " + Localization.Instance["Common_Seconds_Long"] : "" + intTimeInSec + "s");

			// Splits the seconds into hours, minutes and seconds. 3725 gives 1 h, 2 m, 5 s.
			int hours = intTimeInSec / 3600;
			intTimeInSec = intTimeInSec % 3600;

			int minutes = intTimeInSec / 60;
			intTimeInSec = intTimeInSec % 60;

			// Long text uses localized words, with the plural only above 1, so 0 also takes the
			// singular. 3600 reads as 1 hour, 0 minute, 0 second in the localized words.
			if (longText == true)
			{
				if (hours > 0)
				{
					timeInStr = "" + hours;
					timeInStr += " " + (hours > 1 ? Localization.Instance["Common_Hours_Long"] : Localization.Instance["Common_Hour_Long"]);
					timeInStr += " " + minutes;
					timeInStr += " " + (minutes > 1 ? Localization.Instance["Common_Minutes_Long"] : Localization.Instance["Common_Minute_Long"]);
					timeInStr += " " + intTimeInSec;
					timeInStr += " " + (intTimeInSec > 1 ? Localization.Instance["Common_Seconds_Long"] : Localization.Instance["Common_Second_Long"]);
				}
				else if (minutes > 0)
				{
					timeInStr = intTimeInSec > 0 ? "" + minutes + " " + (minutes > 1 ? Localization.Instance["Common_Minutes_Long"] : Localization.Instance["Common_Minute_Long"]) + " " + intTimeInSec + " " + (intTimeInSec > 1 ? Localization.Instance["Common_Seconds_Long"] : Localization.Instance["Common_Second_Long"]) :
												  "" + minutes + " " + (minutes > 1 ? Localization.Instance["Common_Minutes_Long"] : Localization.Instance["Common_Minute_Long"]);
				}
			}
			else
			{
				// Short text drops zero seconds only under an hour: 360 gives "6m", 330 gives "5m
				// 30s", and 3725 gives "1h 2m 5s".
				if (hours > 0)
				{
					timeInStr = "" + hours + "h " + minutes + "m " + intTimeInSec + "s";
				}
				else if (minutes > 0)
				{
					timeInStr = intTimeInSec > 0 ? "" + minutes + "m " + intTimeInSec + "s" : "" + minutes + "m";
				}
			}

			return timeInStr;
		}

		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[HttpGet]
		[Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
		public ActionResult GetMqttError()
		{
			// No MQTT issue returns 204 with no body. Otherwise the issue type and a message
			// looked up by its stored name are returned.
			if (MqttEngine.IssueType == MqttIssueType.None)
			{
				return new HttpStatusCodeResult(204);
			}

			return new JsonNetResult(new
			{
				MqttIssueType = MqttEngine.IssueType,
				Message = Localization.Instance[$"LandingPage_Mqtt_{MqttEngine.IssueType.StoredName()}"]
			});
		}


		//--------------------GLPI PANEL-------------------------------//
		[ValidateAntiForgeryToken]
		[HttpPost]
		[Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
		public JsonResult GlpiConfiguration(string url, string token, bool autoCreate, bool enabled)
		{
			// Saves the posted settings through a new engine instance and always answers "ok". Any
			// exception from the save propagates as an error response instead.
			new GlpiEngine().SaveConfiguration(new GlpiModel()
			{
				Url = url,
				UserToken = token,
				AutoAddNewAgent = autoCreate,
				Enabled = enabled
			});
			return Json("ok", JsonRequestBehavior.AllowGet);
		}

		[ValidateAntiForgeryToken]
		[HttpPost]
		[Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
		public JsonResult GlpiSyncComputers()
		{
			// The sync runs inside this request on the request's transaction and answers only
			// after it finishes.
			new GlpiEngine().SynchroComputers(this.Transaction);
			return Json("ok", JsonRequestBehavior.AllowGet);
		}

		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[HttpGet]
		[Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
		public JsonResult GlpiConfiguration()
		{
			// Returns the settings model held by a freshly created engine.
			GlpiEngine glpiEngine = new GlpiEngine();
			return Json(glpiEngine.GlpiModel, JsonRequestBehavior.AllowGet);
		}
		//--------------------END OF GLPI PANEL-------------------------------//

		//--------------------AUTOMATIC UPDATES PANEL-------------------------------//

		/// <summary>
		/// Loads the view to display Automatic Updates options
		/// </summary>
		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[HttpGet]
		[Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
		public ActionResult AutomaticUpdates()
		{
			// Resolves the site root on disk and prepares the Windows and Linux agent updaters
			// before the view renders.
			var mapPath = new DirectoryInfo(this.HttpContext.Server.MapPath("/"));
			AgentUpdateEngine.Instance.InitFileUpdaters(this.daoFactory, mapPath, OSFamily.Windows);
			AgentUpdateEngine.Instance.InitFileUpdaters(this.daoFactory, mapPath, OSFamily.Linux);
			return PartialView();
		}

		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[HttpGet]
		[Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
		public ActionResult GetWindowsAutomaticUpdates()
		{
			this.Transaction.IsReadOnly = true;
			var chartStats = AgentUpdateChartHelper.GetAutomaticUpdatesDataForWindowsAgentUpdate(this.daoFactory, this.Transaction, LoggedUser);
			// FailedDevicesCount is the chart value at the Failed category's position, or 0 when
			// the chart has no such category.
			var failedUpdate = Array.IndexOf(chartStats.Categories, AgentUpdateCategory.Failed);
			return Json(new UpdateFileJson
			{
				Enabled = AgentUpdateEngine.Instance.WindowsUpdaterSelected.GetValueOrDefault(),
				UpdateIdentifier = "windowsUpdateIdentifier",
				UpdateVersion = $"{AgentUpdateEngine.Instance.WindowsVersion}",
				AutomaticUpdateFeatures = TaskEngineType.WINDOWS,
				FormTitle = Localization.Instance["Options_AutomaticUpdates_Agent_Windows_Chart_Title"],
				FailedDevicesCount = failedUpdate >= 0 ? chartStats.Data[failedUpdate] : 0,
				ChartData = chartStats,
			}, JsonRequestBehavior.AllowGet);
		}

		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[HttpGet]
		[Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
		public JsonResult GetLinuxAutomaticUpdates()
		{
			this.Transaction.IsReadOnly = true;
			var chartStats = AgentUpdateChartHelper.GetAutomaticUpdatesDataForLinuxAgentUpdate(this.daoFactory, this.Transaction, LoggedUser);
			var failedUpdate = Array.IndexOf(chartStats.Categories, AgentUpdateCategory.Failed);
			return Json(new UpdateFileJson()
			{
				Enabled = AgentUpdateEngine.Instance.LinuxUpdaterSelected.GetValueOrDefault(),
				UpdateIdentifier = "linuxUpdateIdentifier",
				UpdateVersion = $"{AgentUpdateEngine.Instance.LinuxVersion}",
				AutomaticUpdateFeatures = TaskEngineType.LINUX,
				FormTitle = Localization.Instance["Options_AutomaticUpdates_Agent_Linux_Chart_Title"],
				FailedDevicesCount = failedUpdate >= 0 ? chartStats.Data[failedUpdate] : 0,
				ChartData = chartStats,
			}, JsonRequestBehavior.AllowGet);
		}

		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[HttpGet]
		[Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
		public JsonResult GetVncAutomaticUpdates()
		{
			this.Transaction.IsReadOnly = true;
			ChartDataJson chartStats = null;
			// The chart is built only when both VNC version numbers are known. Otherwise ChartData
			// is null and only versions and state are sent.
			if (!string.IsNullOrWhiteSpace(VncDownloaderEngine.VersionNumber64bit) &&
				!string.IsNullOrWhiteSpace(VncDownloaderEngine.VersionNumber32bit))
			{
				chartStats = AgentUpdateChartHelper.GetAutomaticUpdatesForVncData(this.daoFactory, this.Transaction, LoggedUser);
			}

			var jsonData = new UpdateFileJson()
			{
				Enabled = VncDownloaderEngine.Instance.Enabled,
				UpdateIdentifier = "VncwindowsUpdateIdentifier",
				UpdateVersion64B = VncDownloaderEngine.VersionNumber64bit,
				UpdateVersion32B = VncDownloaderEngine.VersionNumber32bit,
				AutomaticUpdateFeatures = TaskEngineType.VNC,
				ChartData = chartStats,
				FormTitle = Localization.Instance["Options_AutomaticUpdates_VNC_Chart_Title"],
			};

			return Json(jsonData, JsonRequestBehavior.AllowGet);
		}

		[ValidateAntiForgeryToken]
		[HttpPost]
		[Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
		public void StopProviewerConnections()
		{
			// Stops every open connection, then restarts the engine with ports and the embedded
			// flag from appSettings. Missing or invalid settings become 0 and false.
			Miletia.VncSecureEngine.VncSecureEngine.StopAllConnections();
			var vncSecureEngine = Miletia.VncSecureEngine.VncSecureEngine.Instance;
			int vncServerPort;
			int.TryParse(System.Web.Configuration.WebConfigurationManager.AppSettings["VncServerPort"], out vncServerPort);
			int vncViewerPort;
			int.TryParse(System.Web.Configuration.WebConfigurationManager.AppSettings["VncViewerPort"], out vncViewerPort);
			bool vncServerEmbedded;
			bool.TryParse(System.Web.Configuration.WebConfigurationManager.AppSettings["VncServerEmbedded"], out vncServerEmbedded);
			vncSecureEngine.StartEngineFullConfig(vncServerPort, vncViewerPort, vncServerEmbedded);
		}

		[OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
		[HttpGet]
		[Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
		public JsonResult GetLastPulseFrequency()
		{
			var result = new DegradedDevicesInformation();

			// A missing pulse frequency reads as 0, which FormatPulseTime displays as five
			// minutes.
			DaoManagerConfiguration.GetConfig("pulse_frequency", out int pulseFrequency, value => 0);

			result.PulseFrequency = FormatPulseTime(pulseFrequency, true);
			// Also counts agents that are online but not connected over MQTT.
			result.CountAgentOnlineNotConnectMqtt = GetCountAgentOnlineNotConnectedToMqtt();

			return Json(result, JsonRequestBehavior.AllowGet);
		}

		private int GetCountAgentOnlineNotConnectedToMqtt()
		{
			// Counts through the last-pulse DAO on the request's transaction.
			return daoFactory.CreateDaoLastPulse(Transaction).CountMqttNotConnectedAndOnline();
		}
	}
}
