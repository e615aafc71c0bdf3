/*
 * Patch management event payload that names a single device by its identifier.
 */
using Miletia.Async.EventArgs;
using System;

namespace Miletia.Async.EventArgs
{
    public class PatchManagementDeviceEventArgs : AsyncEventArgs
    {
        public Guid DeviceIdentifier { get; set; }
    }
}
