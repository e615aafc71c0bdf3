/*
 * Exception raised for scheduler and job errors, optionally wrapping an inner exception.
 */
using System;

namespace Miletia.Engine.Scheduler
{
    public class SchedulerException : ApplicationException
    {
        public SchedulerException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
