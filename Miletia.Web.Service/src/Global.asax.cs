/*
 * Handles the ASP.NET application lifecycle events, but only application start does any work: it
 * configures logging once before requests are served. The session, request, authentication, error
 * and end handlers are empty.
 */
using System;
using System.Web;
using System.Web.UI;

namespace Miletia.Web.Service
{
    public class Global : HttpApplication
    {
        /// <summary>
        /// Runs once per application domain before the first request, so any logger obtained later
        /// already has its settings.
        /// </summary>
        protected void Application_Start(object sender, EventArgs e)
        {
            // The log4net settings of Web.config, as the web manager reads its own.
            log4net.Config.XmlConfigurator.Configure();
        }

        protected void Session_Start(object sender, EventArgs e)
        {

        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {

        }

        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {



        }

        protected void Application_Error(object sender, EventArgs e)
        {

        }

        protected void Session_End(object sender, EventArgs e)
        {

        }

        protected void Application_End(object sender, EventArgs e)
        {

        }
    }
}
