/*
 * Holds a list of notifications and a culture for a view.
 */
namespace Miletia.Web.Manager.Controllers
{
    using System.Collections.Generic;
    using System.Globalization;

    using Miletia.NotificationEngine;

    /// <summary>
    /// The notification center model.
    /// </summary>
    public class NotificationCenterModel
    {
        public CultureInfo BrowserCulture { get; set; }

        public IList<Notification> Notifications { get; set; }

        public NotificationCenterModel()
        {
            // Starting with an empty list lets callers add items without a null check, while
            // BrowserCulture stays null until it is set.
            this.Notifications = new List<Notification>();
        }
    }
}
