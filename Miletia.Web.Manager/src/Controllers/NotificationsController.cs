/*
 * Serves the notification center's partial view and a POST endpoint that marks one notification as
 * read. The endpoint passes the request's transaction and logged-in user to the shared
 * notification engine and returns the ids the engine reports as marked, as a JSON array.
 */
using System.Collections.Generic;
using System.Web.Mvc;
using Miletia.Controllers.Web.Common;
using Miletia.NotificationEngine;

namespace Miletia.Web.Manager.Controllers
{
    public class NotificationsController : WebController
    {
        /// <summary>
        /// The cast selects the base constructor overload that takes a string.
        /// </summary>
        public NotificationsController() : base((string)null)
        {
        }

        [HttpGet]
        public ActionResult NotificationCenter()
        {
            return PartialView();
        }

        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public void UpdateNotificationCenter()
        {
        }

        [AcceptVerbs(HttpVerbs.Post)]
        [ValidateAntiForgeryToken]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult MarkAsRead(int notificationId)
        {
            IList<int> markedIds;
            var engine = NotificationManagerEngine.Instance;
            // With no engine instance, the client gets an empty array instead of an error, the
            // same shape as a call that marked nothing.
            if (engine != null)
                markedIds = engine.MarkAsRead(Transaction, LoggedUser, new[] { notificationId });
            else
                markedIds = new List<int>();
            return Json(markedIds, JsonRequestBehavior.AllowGet);
        }
    }
}
