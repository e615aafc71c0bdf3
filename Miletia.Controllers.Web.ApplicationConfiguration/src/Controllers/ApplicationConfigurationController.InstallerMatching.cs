/*
 * Reads an installer's architecture and locale from a dynamic object under either a lower- or
 * upper-case property name, and decides whether that locale fits an OS language.
 */
using System;
using Miletia.Controllers.Web.Common;

namespace Miletia.Controllers.Web.ApplicationConfiguration.Controllers
{
    public partial class ApplicationConfigurationController : WebController, IControllerCommand
    {
        private string GetInstallerArchitecture(dynamic installer)
        {
            // The lower-case property is preferred, and the upper-case one is used only when it is
            // null.
            return (string)(installer.architecture != null ? installer.architecture : installer.Architecture);
        }

        private string GetInstallerLocale(dynamic installer)
        {
            return (string)(installer.installerLocale != null ? installer.installerLocale : installer.InstallerLocale);
        }

        private bool IsLanguageMatch(string installerLocale, string osLanguage)
        {
            // An empty or blank value on either side never matches.
            if (string.IsNullOrWhiteSpace(osLanguage) || string.IsNullOrWhiteSpace(installerLocale))
            {
                return false;
            }

            var normalizedOs = osLanguage.ToLowerInvariant();
            var normalizedInstaller = installerLocale.ToLowerInvariant();
            // Installer "en" matches OS "en-us" through the prefix check, but installer "en-us"
            // does not match OS "en".
            return string.Equals(normalizedInstaller, normalizedOs, StringComparison.OrdinalIgnoreCase) ||
                   normalizedOs.StartsWith(normalizedInstaller + "-");
        }
    }
}
