/*
 * Supplies helpers for Razor views of a web manager. License details (expiration, registration
 * level, seat count) are turned into display text from localized resource strings, and element ids
 * are built from a base id and a number. HtmlHelper extensions pick a culture from the request's
 * Accept-Language list and emit localized script and style tags. They also write enum names as a
 * JSON-style array, format dates and list role names. The code reads shared singletons
 * (Localization.Instance, Global.Instance) and the current HTTP request, and none of it keeps
 * state of its own.
 */
namespace __ASP {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Web;
    using System.Web.UI;
    using System.Web.Security;
    using System.Web.Profile;
    using System.Web.Configuration;
    using System.Web.WebPages;
    
    /// <summary>
    /// The private constructor stops instances from being made, so the class is used only through
    /// its static members, each of which returns a fresh helper instance typed as object.
    /// </summary>
    internal class FastObjectFactory_app_code {
        
        private FastObjectFactory_app_code() {
        }
        
        private static object Create_ASP_RegistrationHelper() {
            return new ASP.RegistrationHelper();
        }
        
        private static object Create_ASP_TasksHelper() {
            return new ASP.TasksHelper();
        }
    }
}
namespace ASP {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Web;
    using System.Web.UI;
    using System.Web.Security;
    using System.Web.Profile;
    using System.Web.Configuration;
    using System.Web.WebPages;
    using System.Globalization;
    using Miletia.Common.Utils;
    using Miletia.LicenseEngine;
    using Miletia.LicenseEngine.Models;
    
    public class RegistrationHelper : System.Web.WebPages.HelperPage {
        
        /// <summary>
        /// Returns empty text for a null license and the "no expiration" text for every level but
        /// Physical. Only for Physical does it pick the expired or expiration format, by
        /// LicenseUtils.IsExpired, and put the date into it.
        /// </summary>
        public static HtmlString FormatExpirationDate(LicenseInfo licenseInfo, CultureInfo cultureInfo = null) {
            var res = string.Empty;
            
            if (licenseInfo != null) {
                res = Localization.Instance["License_NoExpiration"];
                
                if (licenseInfo.RegistrationLevel == RegistrationLevel.Physical) {
                    if (cultureInfo == null) {
                        cultureInfo = CultureInfo.InvariantCulture;
                    }
                    
                    // The chosen resource string must hold a {0} placeholder for the date, which
                    // is written as day, full month name and year in the given culture, or in the
                    // invariant culture when none is passed.
                    res = string.Format(LicenseUtils.IsExpired(licenseInfo) ? Localization.Instance["License_ExpiredDate"] : Localization.Instance["License_ExpirationDate"], licenseInfo.ExpirationDate.ToString("dd MMMM yyyy", cultureInfo));
                }
            }
            // HtmlString makes Razor write the localized text without HTML encoding it.
            return new HtmlString(res);
        }
        
        public static HtmlString FormatRegistrationLevel(LicenseInfo licenseInfo) {
            var res = string.Empty;
            
            if (licenseInfo != null) {
                var registrationLevelString = licenseInfo.RegistrationLevel.ToString();
                // The resource key is built from the enum member's name, e.g. Physical gives
                // "License_RegistrationLevel_Physical", so each RegistrationLevel value needs a
                // matching key.
                res = Localization.Instance["License_RegistrationLevel_" + registrationLevelString];
            }
            return new HtmlString(res);
        }
        
        public static HtmlString FormatSeatsQuantity(LicenseInfo licenseInfo) {
            var res = string.Empty;
            
            if (licenseInfo != null) {
                // The seat count fills the {0} placeholder of the localized format.
                res = string.Format(Localization.Instance["License_SeatsQuantity"], licenseInfo.Quantity);
            }
            return new HtmlString(res);
        }
    }
    
    public class TasksHelper : System.Web.WebPages.HelperPage {
        
        /// <summary>
        /// Only baseId is trimmed, not num: baseId " task " with num "3" and sharp true gives
        /// "#task3", a selector form, while sharp false gives "task3". The id is built only when
        /// the result is rendered, so a null baseId fails at render time.
        /// </summary>
        public static System.Web.WebPages.HelperResult GetId(string baseId, string num, bool sharp = false) {
            return new System.Web.WebPages.HelperResult(__razor_helper_writer => {
                
            string id;
            
            if (sharp)
            {
                id = "#" + baseId.Trim() + num;
            }
            else
            {
                id = baseId.Trim() + num;
            }

        WriteTo(__razor_helper_writer, id);
            });

        }
    }
}
namespace Miletia.Web.Manager {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Text;
    using System.Web;
    using System.Web.Mvc;
    using Miletia.AndroidDevicesManagement;
    using Miletia.Common.Utils;
    using Miletia.Common.Web;
    using Miletia.Controllers.Web.Common;
    using Miletia.Web.Manager.Web;
    
    public static class HtmlHelperExtensions {
        
        public static IHtmlString GetScriptLocalized(this HtmlHelper htmlHelper, string filePattern, string nonce) {
            // The Accept-Language list of the current request decides which localized file is
            // chosen, and a null markup result becomes an empty string.
            var userCultures = Utils.GetCultures(HttpContext.Current.Request.UserLanguages);
            return new HtmlString(HtmlUtils.GetScriptLocalized(filePattern, userCultures, nonce) ?? string.Empty);
        }
        
        public static IHtmlString GetLocalizedScript(this HtmlHelper htmlHelper, string path, string name, string nonce) {
            // Path and name are joined with nothing between them, so path must end with its own
            // separator, e.g. "scripts/" and "app.js" give "scripts/app.js".
            var fullFilePath = string.Format("{0}{1}", path, name);
            var userCultures = Utils.GetCultures(HttpContext.Current.Request.UserLanguages);
            return new HtmlString(HtmlUtils.GetLocalizedScript(fullFilePath, userCultures, nonce, htmlHelper.GetAssemblyVersion()) ?? string.Empty);
        }
        
        public static IHtmlString GetLocalizedCss(this HtmlHelper htmlHelper, string path, string name) {
            var fullFilePath = string.Format("{0}{1}", path, name);
            var userCultures = Utils.GetCultures(HttpContext.Current.Request.UserLanguages);
            return new HtmlString(HtmlUtils.GetLocalizedStyle(fullFilePath, userCultures, htmlHelper.GetAssemblyVersion()) ?? string.Empty);
        }
        
        public static string GetShortCulture(this HtmlHelper htmlHelper) {
            // With no usable request language this is the invariant culture's two-letter name.
            return htmlHelper.GetCulture().TwoLetterISOLanguageName;
        }
        
        public static CultureInfo GetCulture(this HtmlHelper htmlHelper) {
            // Only the first listed language counts, e.g. " FR-fr" becomes "fr-fr" and gives the
            // fr-FR culture. A name that raises ArgumentException leaves the invariant culture in
            // place.
            var res = CultureInfo.InvariantCulture;
            var userLanguages = htmlHelper.ViewContext.RequestContext.HttpContext.Request.UserLanguages;
            
            if ((userLanguages != null) && (userLanguages.Length > 0)) {
                try {
                    res = CultureInfo.CreateSpecificCulture(userLanguages[0].ToLowerInvariant().Trim());
                }
                catch (ArgumentException) {
                }
            }
            return res;
        }
        
        public static IHtmlString EnumToArray<T>(this HtmlHelper html) {
            var sb = new StringBuilder();
            var type = typeof(T);
            
            // The check runs when the method is called, so a non-enum type argument throws at
            // once.
            if (!type.IsEnum) {
                throw new InvalidOperationException("Type is not Enum");
            }
            
            var enumValues = Enum.GetNames(type);
            sb.Append("[");
            
            for (var i = 0; i < enumValues.Length; i++) {
                // An enum with members A and B gives ["A","B"]. Names are written as they are, and
                // the result goes out through Raw, unencoded, for direct use in script.
                sb.Append((i > 0 ? "," : "") + "\"" + enumValues.GetValue(i) + "\"");
            }
            sb.Append("]");
            return html.Raw(sb.ToString());
        }
        
        public static IHtmlString Format(this HtmlHelper html, string format, params object[] parameters) {
            // Neither the format nor the parameters are HTML-encoded in the output.
            return html.Raw(string.Format(format, parameters));
        }
        
        public static IHtmlString ToLower(this HtmlHelper html, object data) {
            // A null value formats to an empty string, so the result is then empty rather than an
            // error.
            var result = string.Format("{0}", data).ToLower(CultureInfo.CurrentCulture);
            return html.Raw(result);
        }
        
        public static IHtmlString Format(this HtmlHelper html, DateTime? date, string format) {
            var res = string.Empty;
            
            if (date != null) {
                // A null date gives empty text. Otherwise the request's culture from GetCulture is
                // used, not the thread's current culture.
                res = date.Value.ToString(format, GetCulture(html));
            }
            return new HtmlString(res);
        }
        
        public static IHtmlString GetPropertyName<T>(this HtmlHelper htmlHelper, Expression<Func<T, object>> property) {
            return new HtmlString(Utils.GetPropertyName<T>(property));
        }
        
        public static bool CheckAndroidEngineIsRunning(this HtmlHelper htmlHelper) {
            var androidEngine = Global.Instance.GetEngine<AndroidEngine>();
            // False both when no AndroidEngine is registered and when it exists but is stopped.
            return androidEngine != null && androidEngine.IsRunning;
        }
        
        public static IList<string> GetAvailableRoles(this HtmlHelper htmlHelper) {
            // A new list is built on each call, so callers may change it without affecting later
            // calls.
            IList<string> result = new List<string> {
                    "UserManagement",
                    "LicenceManagement",
                    "DiscoverManagement",
                    "EnrollManagement",
                    "DevicesGroup",
                    "SingleView",
                    "MultiView",
                    "TaskListSettings",
                    "Monitoring",
                    "AutomaticPolicy",
                    "Conformity",
                    "Reporting",
                    "Templates",
                    "Resources",
                    "SecureVnc",
                    "RemoteServices",
                    "NotificationSystem",
                    "PatchManagement",
                    "NotificationMenu",
                    "ManagerSettings",
                    "FileExplorer"
                };
            
            if (htmlHelper.CheckAndroidEngineIsRunning()) {
                // "Android" is appended last, and only while the Android engine is running.
                result.Add("Android");
            }
            return result;
        }
    }
}
