/*
 * Async task carrying a notification list, typed as NotificationCenter to pair with
 * AsyncEventNotificationCenter.
 */
using System;
using System.Collections.Generic;
using Miletia.Async;
using Miletia.Async.Tasks;


namespace Miletia.NotificationEngine.Async
{
	public class AsyncTaskNotificationCenter : AsyncTask
	{
        public override AsyncEventType Type
        {
            get { return AsyncEventType.NotificationCenter; }
        }

        /// <summary>
        /// Null until a caller assigns it.
        /// </summary>
        public IList<Notification> Notifications { get; set; }
	}
}
