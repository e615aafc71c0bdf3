/*
 * Wraps a delegate as a Job, calling it on each trigger firing.
 */
using System;

namespace Miletia.Engine.Scheduler
{
    public class SimpleJob : Job
    {
        private readonly ScheduledThreadStart _action;

        public SimpleJob(string name, ScheduledThreadStart action) : base(name)
        {
            _action = action;
        }

        protected override void OnTriggerFired(DateTimeOffset jobFireTime)
        {
            // Any exception here is wrapped and reported through the OnFailure event.
            _action(jobFireTime);
        }
    }
}
