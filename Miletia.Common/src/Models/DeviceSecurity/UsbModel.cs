/*
 * Holds two USB storage flags, disable and read-only, beside the message fields; both default to
 * false and are set independently.
 */
using System;

namespace Miletia.Common.Models.DeviceSecurity
{
    [Serializable()]
    public class UsbModel : IModelCommand
    {
        public Int32 MessageNumber { get; set; }

        public String[] MessageParams { get; set; }

        public Boolean DisableUsbStorage { get; set; }

        public Boolean UsbStorageReadOnly { get; set; }

        public String Message { get; set; }
    }
}
