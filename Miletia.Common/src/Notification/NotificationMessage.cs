/*
 * Holds the data for one user-facing notification: a title, a body text, a NotificationType that
 * sets its appearance, and a display time. Every property is virtual and settable, so a message
 * can be filled by an object initializer or by the chained constructors, which all end in the
 * four-argument one.
 */
using System;
using Miletia.Common.Models;

namespace Miletia.Common.Notification
{
    /// <summary>
    /// A notification message contains all the data and information needed to display
    /// its message to the user in a proper manner.
    /// </summary>
    /// <remarks>
    /// A notification message is mostly used when defining a message to send to the Notification Manager,
    /// but it can also be used elsewhere later if required.
    /// </remarks>
    [Serializable]
    public class NotificationMessage
    {
        #region Properties

        /// <summary>
        /// The title of the message, to be displayed in the header.
        /// </summary>
        public virtual String Title { get; set; }
        
        /// <summary>
        /// The contents of the message, to be displayed in the body.
        /// </summary>
        public virtual String Message { get; set; }

        /// <summary>
        /// Determines the appearance type of the message.
        /// </summary>
        /// <seealso cref="NotificationType"/>
        public virtual NotificationType Type { get; set; }

        /// <summary>
        /// Determines how long the message should be displayed for.
        /// </summary>
        public virtual int DisplayTime { get; set; }
        #endregion

        #region Constructors

        /// <summary>
        /// Leaves every property at its default: null strings, the zero value of NotificationType
        /// and a display time of 0.
        /// </summary>
        public NotificationMessage()
        {
        }

        /// <summary>
        /// Chains with an empty title and a display time of 0, so a bare text becomes a Bubble
        /// message.
        /// </summary>
        public NotificationMessage(String message)
            : this(String.Empty, message, 0)
        {
        }

        /// <summary>
        /// Chains to the full constructor with NotificationType.Bubble as the type.
        /// </summary>
        public NotificationMessage(String title, String message, Int32 displayTime = 0)
            : this(title, message, NotificationType.Bubble, displayTime)
        {
        }

        public NotificationMessage(String title, String message, NotificationType type, Int32 displayTime = 0)
        {
            Title = title;
            Message = message;
            Type = type;
            DisplayTime = displayTime;
        }
        #endregion
    }
}
