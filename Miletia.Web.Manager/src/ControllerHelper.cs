/*
 * Static helpers that find and render partial views through the registered MVC view engines.
 * Rendering is delegated to engines that implement IExtendViewEngine. Path lookup maps each
 * engine's partial view location formats to physical files under the web application and checks
 * that they exist on disk.
 */
using Miletia.Common.Logging;
using Miletia.Common.Web;
using System;
using System.IO;
using System.Web.Mvc;

namespace Miletia.Web.Manager
{
    public static class ControllerHelper
    {
        /// <summary>
        /// Render a partial view to string
        /// Using the correct view engine depending on the request
        /// </summary>
        /// <param name="controller"></param>
        /// <param name="partialView"></param>
        /// <param name="viewData"></param>
        /// <returns></returns>
        public static string RenderPartialToString(string controller, string partialView, object viewData = null)
        {
            string result = string.Empty;

            // With a missing controller or view name, no engine is asked and the empty string is
            // returned.
            if (!string.IsNullOrEmpty(controller) && !string.IsNullOrEmpty(partialView))
            {
                foreach (var viewEngine in ViewEngines.Engines)
                {
                    BuildManagerViewEngine vEngine = (BuildManagerViewEngine)viewEngine;
                    if (vEngine is IExtendViewEngine)
                    {
                        result = ((IExtendViewEngine)vEngine).GetView(controller, partialView, viewData);
                        // Engines are tried in registration order, and the first non-empty
                        // rendering is kept.
                        if (result != string.Empty) { break; }
                    }
                }
            }


            return result;
        }

        /// <summary>
        /// Checks whether a view exists or not.
        /// </summary>
        /// <param name="controller">The controller.</param>
        /// <param name="view">The view</param>
        /// <returns>true if exist. Otherwise false</returns>
        public static bool ViewExists(string controller, string view)
        {
            // A view exists only if GetViewPath found a file on disk; an empty or missing name
            // also counts as absent and is logged.
            bool result = !string.IsNullOrEmpty(GetViewPath(controller, view));
            if (!result)
            {
                Logger.GetLogger(typeof(ControllerHelper)).Warn("The requested view doesn't exist. Controller: {0}; View: {1}", controller, view);
            }
            return result;
        }

        /// <summary>
        /// Gets the view path.
        /// </summary>
        /// <param name="controller"></param>
        /// <param name="view"></param>
        /// <returns></returns>
        public static string GetViewPath(string controller, string view)
        {
            string path = string.Empty;

            if (!String.IsNullOrEmpty(controller) && !String.IsNullOrEmpty(view))
            {
                foreach (BuildManagerViewEngine viewEngine in ViewEngines.Engines)
                {
                    foreach (var location in viewEngine.PartialViewLocationFormats)
                    {
                        // Each format takes the view name as {0} and the controller as {1}; for
                        // example, ~/Views/{1}/{0}.ascx with view Menu and controller Home maps
                        // ~/Views/Home/Menu.ascx to a physical path.
                        var candidatePath = GlobalCommon.HttpContext.Server.MapPath(string.Format(location, view, controller));
                        Logger.GetLogger(typeof(ControllerHelper)).Debug("Search view {0}/{1} in {2}", controller, view, candidatePath);
                        if (new FileInfo(candidatePath).Exists)
                        {
                            path = candidatePath;
                            break;
                        }
                    }

                    // The inner break only ends the location loop; this check stops the engine
                    // loop once a file has been found.
                    if (path != string.Empty) { break; }
                }
            }

            return path;
        }
    }
}
