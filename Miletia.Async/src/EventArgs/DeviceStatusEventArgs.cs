/*
 * Event payload with one device's status and its MQTT connection state.
 */
using System;

namespace Miletia.Async.EventArgs
{
    public class DeviceStatusEventArgs : AsyncEventArgs
    {
        public Guid DeviceIdentifier { get; set; }

        public Boolean DeviceStatus { get; set; }

        public Boolean MqttConnected { get; set; }
    }
}
