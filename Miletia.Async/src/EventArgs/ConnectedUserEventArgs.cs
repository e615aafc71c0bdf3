/*
 * Event payload that pairs one device identifier with the user information reported for it.
 */
using Miletia.Async.EventArgs;
using Miletia.Common.Mqtt;
using System;

namespace Miletia.Async.EventArgs
{
    public class ConnectedUserEventArgs : AsyncEventArgs
    {
        public Guid DeviceIdentifier { get; set; }

        public UserInfo ConnectedUser { get; set; }
    }
}
