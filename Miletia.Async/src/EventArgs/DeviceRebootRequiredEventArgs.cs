/*
 * Event payload that states whether one device needs a reboot.
 */
using System;

namespace Miletia.Async.EventArgs
{
    public class DeviceRebootRequiredEventArgs : AsyncEventArgs
    {
        public Guid DeviceIdentifier { get; set; }

        public bool RebootRequired { get; set; }
    }
}
