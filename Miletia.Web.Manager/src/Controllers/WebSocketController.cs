namespace Miletia.Web.Manager.Controllers
{
    using System.Web.Mvc;

    /// <summary>
    /// Controller for websocket
    /// </summary>
    public class WebSocketController : Controller
    {
        /// <summary>
        /// Test Action
        /// </summary>
        /// <returns>the view</returns>
        public ActionResult Test()
        {
            // This renders the view named after the action, Test.
            return this.View();
        }
    }
}
