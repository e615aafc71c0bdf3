/*
 * A Web Forms view engine that prefers a Mobile/ copy of a view for mobile browsers and can render
 * a user control to a string. String rendering finds the control among the partial view location
 * formats of registered engines of this type. It then converts the physical file path back to a
 * virtual one and loads the control into a throwaway ViewPage. The static helpers map paths
 * through the server of the HTTP context exposed by GlobalCommon.
 */
using Miletia.Common.Web;
using System.IO;
using System.Text;
using System.Web.Mvc;
using System.Web.UI;
using Logger = Miletia.Common.Logging.Logger;

namespace Miletia.Web.Manager
{
    /// <summary>
    /// Custom View Engine for use Mobile device
    /// </summary>
    public class ExtendWebFormViewEngine : WebFormViewEngine, IExtendViewEngine
    {
        /// <summary>
        /// Overrides standart behaviour to use specific view to mobile device.
        /// Display mobile view only if exist.
        /// </summary>
        public override ViewEngineResult FindView(ControllerContext controllerContext, string viewName,
           string masterName, bool useCache)
        {
            ViewEngineResult result = null;

            // For a mobile browser, a view named Index is first looked up as Mobile/Index, for
            // example ~/Views/Home/Mobile/Index.aspx.
            if (controllerContext.HttpContext.Request.Browser.IsMobileDevice)
            {
                result = base.FindView(controllerContext, "Mobile/" + viewName, masterName, useCache);
            }

            // During a cached lookup, a missing mobile view is returned as is. The fallback to the
            // normal view happens only on an uncached lookup, which MVC's engine collection runs
            // after the cached pass finds nothing.
            if (null == result || (null == result.View && !useCache))
            {
                result = base.FindView(controllerContext, viewName, masterName, useCache);
            }

            return result;
        }

        /// <summary>
        /// Loads the specified control or web user control (.ascx) file.
        /// </summary>
        public string GetView(string controllerName, string viewName, object viewData = null)
        {
            string result = string.Empty;

            var viewPath = GetViewPath(controllerName, viewName);
            if (!string.IsNullOrEmpty(viewPath))
            {
                ViewPage viewPage = new ViewPage() { ViewContext = new ViewContext(), ViewData = new ViewDataDictionary(viewData) };
                // LoadControl needs an app-relative path, so the physical path found on disk is
                // converted first.
                viewPage.Controls.Add(viewPage.LoadControl(GetVirtualPath(viewPath)));

                StringBuilder builder = new StringBuilder();
                using (StringWriter sw = new StringWriter(builder))
                using (HtmlTextWriter htmlWriter = new HtmlTextWriter(sw))
                {
                    viewPage.RenderControl(htmlWriter);
                }

                result = builder.ToString();
            }

            return result;
        }

        #region Static methods

        /// <summary>
        /// Gets the virtual path from physical path
        /// </summary>
        /// <param name="physicalPath">The physical path</param>
        /// <returns>The virtual path</returns>
        private static string GetVirtualPath(string physicalPath)
        {
            string rootPath = GlobalCommon.HttpContext.Server.MapPath("~/");
            // For example, with the root mapped to C:\site\ and a file at
            // C:\site\Views\Home\Menu.ascx, the result is ~/Views/Home/Menu.ascx.
            string virtualPath = physicalPath.Replace(rootPath, "");
            virtualPath = virtualPath.Replace("\\", "/");
            virtualPath = "~/" + virtualPath;
            return virtualPath;
        }

        public static bool ViewExists(string controller, string view)
        {
            bool result = !string.IsNullOrEmpty(GetViewPath(controller, view));
            if (!result)
            {
                Logger.GetLogger().Warn("The requested view doesn't exist. Controller: {0}; View: {1}", controller, view);
            }
            return result;
        }

        private static string GetViewPath(string controller, string view)
        {
            string path = string.Empty;

            if (!string.IsNullOrEmpty(controller) && !string.IsNullOrEmpty(view))
            {
                foreach (var viewEngine in ViewEngines.Engines)
                {
                    // Only engines of this type are searched, unlike ControllerHelper, which
                    // searches every registered engine.
                    if (!(viewEngine is ExtendWebFormViewEngine)) { continue; }

                    foreach (var location in (viewEngine as ExtendWebFormViewEngine).PartialViewLocationFormats)
                    {
                        var candidatePath = GlobalCommon.HttpContext.Server.MapPath(string.Format(location, view, controller));
                        Logger.GetLogger().Debug("Search view {0}/{1} in {2}", controller, view, candidatePath);
                        if (new FileInfo(candidatePath).Exists)
                        {
                            path = candidatePath;
                            break;
                        }
                    }

                    if (path != string.Empty) { break; }
                }
            }

            return path;
        }

        #endregion
    }
}
