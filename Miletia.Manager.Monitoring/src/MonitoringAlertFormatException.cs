/*
 * Exception subclass carrying only a message, thrown for malformed alerts.
 */
using System;

namespace Miletia.Manager.Monitoring
{
    public class MonitoringAlertFormatException : Exception
    {
        public MonitoringAlertFormatException(string message) : base(message)
        {
        }
    }
}
