using System;

namespace Miletia.Engine.Scheduler
{
    /// <summary>
    ///     Indicates a method that will be called when a job is scheduler and fire
    /// </summary>
    /// <param name="jobFireTime">The UTC job fire time</param>
    public delegate void ScheduledThreadStart(DateTimeOffset jobFireTime);

    /// <summary>
    ///     Indicates a method that will be called when a job is complete
    /// </summary>
    /// <param name="completeTimeOffset">The complete time</param>
    public delegate void JobCompleteHandler(DateTimeOffset completeTimeOffset);

    /// <summary>
    ///     Indicates a method that will be called when a job is has an error
    /// </summary>
    /// <param name="exception">The exception</param>
    public delegate void JobFailureHandler(Exception exception);
}
