using System;

namespace Miletia.Async.EventArgs
{
    public class TasksListEventArgs : AsyncEventArgs
    {
        /// <summary>
        /// Flags value, so one event can refresh several task kinds, e.g. OneShot | Cron = 5.
        /// </summary>
        public TaskType Type { get; set; }
    }

    [Flags]
    public enum TaskType
    {
        None = 0,

        OneShot = 1,

        Interval = 2,

        Cron = 4,

        All = OneShot | Interval | Cron,

        /// <summary>
        /// Commands sent to devices (Android engine, 010).
        /// </summary>
        COMMAND = 8,

        /// <summary>
        /// Published tasks and current tasks lists (scheduling engine, 071).
        /// </summary>
        Published = 16,

        Current = 32
    }
}
