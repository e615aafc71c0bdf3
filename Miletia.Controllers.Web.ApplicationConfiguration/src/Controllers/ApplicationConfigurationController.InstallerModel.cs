/*
 * Fills a ManageApplicationModel from an installer entry and its manifest, both read as dynamic
 * objects. It sets the install type, path, hash and command-line parameters. Type checks run in a
 * fixed order, each comparing a keyword against the manifest's and the installer's declared types
 * through IsTypeMatched. URL extensions serve as fallbacks for msix/appx, msi and exe. The first
 * matching branch fills the model and returns true; false means no branch applied, or the exe
 * branch ended with blank parameters or path.
 */
using System;
using System.Dynamic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Mvc;
using Miletia.BaseConfiguration;
using Miletia.Common;
using Miletia.Common.Commands;
using Miletia.Common.Models.ApplicationConfiguration;
using Miletia.Common.Web;
using Miletia.Controllers.Web.Common;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain;
using Miletia.FileTransfer;

namespace Miletia.Controllers.Web.ApplicationConfiguration.Controllers
{
	public partial class ApplicationConfigurationController : WebController, IControllerCommand
	{
		/// <summary>
		/// SetInstallerModel
		/// </summary>
		/// <param name="installer">installer</param>
		/// <param name="manifest">manifest</param>
		/// <param name="model">model</param>
		private bool SetInstallerModel(dynamic installer, dynamic manifest, ManageApplicationModel model)
		{
			var installerUrl = (string)(installer.installerUrl);
			var hash = (string)(installer.InstallerSha256);
			// Reads manifest[0], so the manifest must have at least one element; the camelCase key
			// is tried first here, while the installer type below tries PascalCase first.
			var manifestinstallerType = (string)(manifest[0].installerType?.Value != null ? manifest[0].installerType?.Value : manifest[0].InstallerType?.Value);
			var installerType = (string)(installer.InstallerType != null ? installer.InstallerType : installer.installerType);
			// This branch runs first, so an installer typed "msi" whose URL ends in ".msix" is
			// still set up as Msix.
			if (IsTypeMatched("msix", manifestinstallerType, installerType) || IsTypeMatched("appx", manifestinstallerType, installerType)
				|| installerUrl.EndsWith(".msix", StringComparison.OrdinalIgnoreCase) || installerUrl.EndsWith(".appx", StringComparison.OrdinalIgnoreCase))
			{
				model.Type = InstallType.Msix;
				model.Path = installerUrl;
				model.Hash = hash;
				return true;
			}

			if (IsTypeMatched("msi", manifestinstallerType, installerType)
				|| IsTypeMatched("wix", manifestinstallerType, installerType)
				|| installerUrl.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
			{
				model.Type = InstallType.Msi;
				// Only the Msi branch sets InstallMode; other branches leave whatever the caller
				// put there.
				model.InstallMode = InstallMode.Install;
				model.Path = installerUrl;
				model.Parameters = "/qn /norestart";
				model.Hash = hash;
				return true;
			}

			// The burn, inno, nullsoft and installshield branches all yield Exe and differ only in
			// their fixed Parameters. None has an extension fallback, so each needs a declared
			// type.
			if (IsTypeMatched("burn", manifestinstallerType, installerType))
			{
				model.Type = InstallType.Exe;
				model.Parameters = "/quiet /norestart";
				model.Path = installerUrl;
				model.Hash = hash;
				return true;
			}

			if (IsTypeMatched("inno", manifestinstallerType, installerType))
			{
				model.Type = InstallType.Exe;
				model.Parameters = "/VERYSILENT /NORESTART";
				model.Path = installerUrl;
				model.Hash = hash;
				return true;
			}

			if (IsTypeMatched("nullsoft", manifestinstallerType, installerType))
			{
				model.Type = InstallType.Exe;
				model.Parameters = "/S";
				model.Path = installerUrl;
				model.Hash = hash;
				return true;
			}

			if (IsTypeMatched("installshield", manifestinstallerType, installerType))
			{
				model.Type = InstallType.Exe;
				model.Parameters = "/s /v\"/qn /norestart\"";
				model.Path = installerUrl;
				model.Hash = hash;
				return true;
			}

			if (IsTypeMatched("portable", manifestinstallerType, installerType))
			{
				// Portable sets no Parameters, so any value the caller preset stays on the model.
				model.Type = InstallType.Portable;
				model.Path = installerUrl;
				model.Hash = hash;
				return true;
			}

			// Compares only the installer's type, with exact case-sensitive equality; the manifest
			// type is not consulted here.
			if (installerType == "exe" || installerUrl.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
			{
				string customParameters = string.Empty;
				model.Path = installerUrl;
				model.Hash = hash;
				// Installer switches take precedence, and the manifest is read only when the
				// installer's silent switch is blank.
				var installerSwitches = (string)(installer.installerSwitches?.silent ?? string.Empty);
				var installerSwitchesManifest = (string)(installer.installerSwitches?.custom ?? string.Empty);
				// This reads the Type the caller set on the model before this method, since the
				// assignment below overwrites it with Exe; only an incoming EXEOrCustom adds the upgrade
				// switches.
				if (model.Type == InstallType.EXEOrCustom)
				{
					customParameters = (string)(installer.installerSwitches?.upgrade ?? string.Empty);
				}

				if (!string.IsNullOrWhiteSpace(installerSwitches))
				{
					// Trim only strips the ends, so silent "/S", empty custom and upgrade "/U"
					// give "/S  /U" with an inner double space.
					model.Parameters = $"{installerSwitches} {installerSwitchesManifest} {customParameters}".Trim();
				}
				else
				{
					// These locals are overwritten with manifest values, so the fallback below
					// builds from the manifest's switches.
					installerSwitches = (string)(manifest[0].installerSwitches?.silent ?? string.Empty);
					installerSwitchesManifest = (string)(manifest[0].installerSwitches?.custom ?? string.Empty);
					if (model.Type == InstallType.EXEOrCustom)
					{
						customParameters = (string)(manifest[0].installerSwitches?.upgrade ?? string.Empty);
					}

					if (!string.IsNullOrWhiteSpace(installerSwitches))
					{
						model.Parameters = $"{installerSwitches} {installerSwitchesManifest} {customParameters}".Trim();
					}
				}

				// This is reached when neither source has a silent switch. Custom and upgrade
				// switches alone still form Parameters, unless the caller preset a non-blank
				// value, which is kept.
				if (string.IsNullOrWhiteSpace(model.Parameters))
				{
					model.Parameters = $"{installerSwitches} {installerSwitchesManifest} {customParameters}".Trim();
				}

				model.Type = InstallType.Exe;
				// A false result still leaves Path, Hash and Type set to Exe on the model.
				return !(string.IsNullOrWhiteSpace(model.Parameters)) && !(string.IsNullOrWhiteSpace(model.Path));
			}

			return false;
		}
	}
}
