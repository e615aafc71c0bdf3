using System;
using System.Threading;
using Miletia.Engine.Scheduler;
using Xunit;

namespace Miletia.Windows.Libraries.Tests
{
    public class SchedulerTests : IDisposable
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

        public SchedulerTests()
        {
            Scheduler.Start();
        }

        public void Dispose()
        {
            Scheduler.Stop();
        }

        private static SimpleJob CreateJob(string name, ScheduledThreadStart action, out ManualResetEventSlim completed)
        {
            var done = new ManualResetEventSlim(false);
            var job = new SimpleJob(name, action);
            job.OnComplete += _ => done.Set();
            completed = done;
            return job;
        }

        [Fact]
        public void CronJobFires()
        {
            DateTimeOffset? fired = null;
            var job = CreateJob("cron " + Guid.NewGuid(), time => fired = time, out var completed);

            Scheduler.Schedule(job, "* * * * * ?");

            Assert.True(completed.Wait(Wait));
            Assert.Equal(TimeSpan.Zero, fired.Value.Offset);
            Assert.True(Scheduler.Delete(job));
        }

        [Fact]
        public void IntervalJobFiresRepeatedly()
        {
            var count = 0;
            var twice = new ManualResetEventSlim(false);
            var job = new SimpleJob("interval " + Guid.NewGuid(), _ =>
            {
                if (Interlocked.Increment(ref count) == 2)
                {
                    twice.Set();
                }
            });

            Scheduler.Schedule(job, new IntervalTrigger { IntervalTime = TimeSpan.FromSeconds(2) });

            Assert.True(twice.Wait(Wait));
            Assert.True(Scheduler.Delete(job));
        }

        [Fact]
        public void FailingJobReportsWrappedError()
        {
            Exception failure = null;
            var job = CreateJob("failing " + Guid.NewGuid(), _ => throw new InvalidOperationException("boom"), out var completed);
            job.OnFailure += ex => failure = ex;

            Scheduler.Trigger(job);

            Assert.True(completed.Wait(Wait));
            var error = Assert.IsType<SchedulerException>(failure);
            Assert.Contains("boom", error.Message);
        }

        [Fact]
        public void AStoppedJobFreesTheSchedulerForTheNextJob()
        {
            var started = new ManualResetEventSlim(false);
            var running = new SimpleJob("running " + Guid.NewGuid(), _ =>
            {
                started.Set();
                Thread.Sleep(Timeout.Infinite);
            });
            Scheduler.Trigger(running);
            Assert.True(started.Wait(Wait));

            Assert.True(Scheduler.Stop(running));

            var next = CreateJob("next " + Guid.NewGuid(), _ => { }, out var completed);
            Scheduler.Trigger(next);
            Assert.True(completed.Wait(Wait));
        }

        [Fact]
        public void AJobTriggeredOnceCanBeScheduledAfterwards()
        {
            var count = 0;
            var release = new ManualResetEventSlim(false);
            var twice = new ManualResetEventSlim(false);
            var job = new SimpleJob("once then interval " + Guid.NewGuid(), _ =>
            {
                release.Wait(Wait);
                if (Interlocked.Increment(ref count) == 3)
                {
                    twice.Set();
                }
            });
            Scheduler.Trigger(job);
            var completed = new ManualResetEventSlim(false);
            job.OnComplete += _ => completed.Set();
            release.Set();
            Assert.True(completed.Wait(Wait));

            Scheduler.Schedule(job, new IntervalTrigger { IntervalTime = TimeSpan.FromSeconds(2) });

            Assert.True(twice.Wait(Wait));
            Assert.True(Scheduler.Delete(job));
        }

        [Fact]
        public void InvalidTriggersAreRejected()
        {
            var job = new SimpleJob("invalid " + Guid.NewGuid(), _ => { });

            Assert.Throws<ArgumentException>(() => Scheduler.Schedule(job, "not a cron"));
            Assert.Throws<SchedulerException>(() => Scheduler.Schedule(job, new IntervalTrigger { IntervalTime = TimeSpan.FromSeconds(1) }));
            Assert.Throws<SchedulerException>(() => Scheduler.Schedule(job, DateTime.Now.AddMinutes(-1)));
        }
    }
}
