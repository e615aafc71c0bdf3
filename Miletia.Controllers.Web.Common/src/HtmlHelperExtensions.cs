/*
 * View helpers that report the version of the assembly containing the current controller and look
 * up theme folders under /Content/themes using OemConfiguration.Theme.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Mvc;
using Miletia.Common;

namespace Miletia.Controllers.Web.Common
{
    public static class HtmlHelperExtensions
    {
        public static IHtmlString GetAssemblyVersion(this HtmlHelper helper)
        {
            var controllerType = helper.ViewContext.Controller.GetType();
            var assembly = controllerType.Assembly;
            var name = assembly.GetName();

            var version = string.Format("{0}", name.Version);

            return new HtmlString(version);
        }

        public static string GetTheme(this HtmlHelper helper)
        {
            // Returns the literal "default" when the configured theme's folder is missing on disk.
            if (new DirectoryInfo(helper.ViewContext.HttpContext.Server.MapPath($"/Content/themes/{OemConfiguration.Theme}")).Exists)
                return OemConfiguration.Theme;
            return "default";
        }
        public static bool CheckThemeFileExists(this HtmlHelper helper, string filename)
        {
            // Uses the configured theme, not the GetTheme fallback, so this returns false whenever
            // that theme's folder is missing.
            return new FileInfo(helper.ViewContext.HttpContext.Server.MapPath($"/Content/themes/{OemConfiguration.Theme}/{filename}")).Exists;
        }

    }
}
