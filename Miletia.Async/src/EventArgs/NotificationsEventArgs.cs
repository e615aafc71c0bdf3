/*
 * Payload with a list of notification data that only this assembly can assign.
 */
using System;
using System.Collections.Generic;

namespace Miletia.Async.EventArgs
{
    public class NotificationsEventArgs : AsyncEventArgs
    {
        public IList<IAsyncRequestData> Notifications { get; internal set; }
    }
}
