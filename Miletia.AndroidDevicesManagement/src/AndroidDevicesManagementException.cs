/*
 * Library exception built from a plain or formatted message.
 */
using System;

namespace Miletia.AndroidDevicesManagement
{
    public class AndroidDevicesManagementException : Exception
    {
        public AndroidDevicesManagementException(string message) : base(message) { }
        /// <summary>
        /// Malformed formats make string.Format throw FormatException instead.
        /// </summary>
        public AndroidDevicesManagementException(string format, params object[] args) : base(string.Format(format, args)) { }
    }
}
