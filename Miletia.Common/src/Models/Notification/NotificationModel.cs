using System;
using Miletia.Common.Notification;

namespace Miletia.Common.Models.Notification
{
    /// <summary>
    /// Notification command with a title, a message body, a type and a display time.
    /// </summary>
    [Serializable]
    public class NotificationModel : IModelCommand
    {
        /// <summary>
        ///     Gets or Sets MessageNumber
        /// </summary>
        public int MessageNumber { get; set; }
        /// <summary>
        ///     Gets or Sets MessageParams
        /// </summary>
        public string[] MessageParams { get; set; }

        /// <summary>
        /// Gets or sets the name of the notification.
        /// </summary>
        /// <value>
        /// The name of the notification.
        /// </value>
        public string Title { get; set; }

        /// <summary>
        /// Gets or sets the content.
        /// </summary>
        /// <value>
        ///     The content.
        /// </value>
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        public NotificationType Type { get; set; }

        /// <summary>
        /// Display time carries no unit here; sender and receiver must agree on the same one.
        /// </summary>
        public int DisplayTime { get; set; }
    }
}
