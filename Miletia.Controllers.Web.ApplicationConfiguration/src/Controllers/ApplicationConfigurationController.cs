/*
 * Picks an installer from the first entry of a dynamic manifest for a given architecture and OS
 * language, and hands it to SetInstallerModel to fill the model. Installers are scanned in order.
 * The first one that matches both architecture and language wins. Failing that, the first
 * architecture match is used.
 */
using System;
using System.Net.Mail;
using System.Web;
using System.Web.Mvc;
using System.Web.UI;
using Newtonsoft.Json;
using Miletia.Common;
using Miletia.Common.Models.ApplicationConfiguration;
using Miletia.Controllers.Web.Common;
using Miletia.Manager.Common.Domain;

namespace Miletia.Controllers.Web.ApplicationConfiguration.Controllers
{
    public partial class ApplicationConfigurationController : WebController, IControllerCommand
    {
        private bool FindInstallerByPriority(dynamic manifest, string architecture, ManageApplicationModel model, string osLanguage)
        {
            // An empty manifest, or a first entry with no installers, yields false without
            // touching the model.
            if (manifest.Count == 0 || manifest[0].installers == null)
            {
                return false;
            }

            dynamic zipInstaller = null;

            foreach (var installer in manifest[0].installers)
            {
                // An exception while inspecting one installer skips that installer, and the loop
                // continues with the next.
                try
                {
                    // The manifest-level type is read under either casing of the property name. It
                    // is recomputed for each installer but doesn't depend on it.
                    string manifestType = manifest[0].installerType?.Value != null
                        ? manifest[0].installerType?.Value
                        : manifest[0].InstallerType?.Value;

                    string type = (installer.InstallerType != null)
                        ? installer.InstallerType
                        : installer.installerType;

                    if (IsTypeMatched("zip", manifestType, type))
                    {
                        continue;
                    }

                    //Find if the architecture matches
                    string arch = this.GetInstallerArchitecture(installer);

                    if (arch != architecture)
                    {
                        continue;
                    }

                    //Keep the first installer with a matching architecture as a fallback in case no language matches.
                    if (zipInstaller == null)
                    {
                        zipInstaller = installer;
                    }

                    //Find if the language matches
                    string locale = this.GetInstallerLocale(installer);
                    // Returns at the first language match, so later installers are never examined.
                    if (IsLanguageMatch(locale, osLanguage))
                    {
                        return this.SetInstallerModel(installer, manifest, model);
                    }
                }
                catch (Exception)
                {
                }
            }

            if (zipInstaller != null)
            {
                return this.SetInstallerModel(zipInstaller, manifest, model);
            }

            // When no installer was chosen, the result reflects whatever Parameters the model
            // already held, for example true if an earlier call filled it.
            return !string.IsNullOrWhiteSpace(model.Parameters);
        }
    }
}
