/*
 * A Razor view engine that can also render a view straight to a string, outside any controller
 * action. Its path search walks the master, partial and view location formats in that order. It
 * returns the first virtual path that exists, and both string rendering and layout lookup use that
 * search.
 */
using System.Collections.Generic;
using System.IO;
using System.Web.Mvc;

namespace Miletia.Web.Manager
{
    public class ExtendRazorViewEngine : RazorViewEngine, IExtendViewEngine
    {
        public string GetView(string controllerName, string viewName, object viewData = null)
        {
            string result = string.Empty;

            string[] searchedLocations;
            var viewPath = this.GetViewPath(viewName, controllerName, out searchedLocations);
            if (viewPath != null)
            {
                ControllerContext controllerContext = new ControllerContext();
                // The view is rendered with a bare controller context and no layout, and the
                // viewData object passed in becomes the model of a new view data dictionary.
                RazorView view = new RazorView(controllerContext, viewPath, string.Empty, false, null);
                ViewContext viewContext = new ViewContext(controllerContext, view, new ViewDataDictionary(viewData), new TempDataDictionary(), new StringWriter());

                StringWriter output = new StringWriter();
                view.Render(viewContext, output);
                result = output.ToString();
            }

            return result;
        }

        private string GetViewPath(string viewName, string controllerName, out string[] SearchedLocations)
        {
            return FindPath(viewName, controllerName, out SearchedLocations);
        }

        private string FindPath(string viewName, string controllerName, out string[] SearchedLocations)
        {
            var locations = new List<string>();
            locations.AddRange(MasterLocationFormats);
            locations.AddRange(PartialViewLocationFormats);
            locations.AddRange(ViewLocationFormats);

            SearchedLocations = new string[locations.Count];
            for (int cpt = 0; cpt < locations.Count; cpt++)
            {

                var searchedView = string.Format(locations[cpt], viewName, controllerName);
                // Each tried path is recorded; entries after a match stay null because the loop
                // returns early.
                SearchedLocations[cpt] = searchedView;

                if (VirtualPathProvider.FileExists(searchedView))
                {
                    return VirtualPathProvider.GetFile(searchedView).VirtualPath;
                }
            }
            return null;
        }

        public string GetLayoutPath(ControllerContext controllerContext)
        {
            string[] searchedLocations;

            // Looks for a view named Layout for the current route's controller, so the route must
            // carry a controller value.
            return FindPath("Layout", controllerContext.RouteData.GetRequiredString("controller"), out searchedLocations);
        }
    }
}
