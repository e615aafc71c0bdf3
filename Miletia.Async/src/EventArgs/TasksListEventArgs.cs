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
        /// Commands sent to devices (Android engine, Miletia.AndroidDevicesManagement).
        /// </summary>
        COMMAND = 8,
        Command = COMMAND,

        /// <summary>
        /// Published tasks and current tasks lists (scheduling engine, Miletia.SchedulingEngine).
        /// </summary>
        Published = 16,

        Current = 32,

        /// <summary>
        /// Tasks taken or answered by agents (Miletia.Manager): the current tasks list.
        /// </summary>
        Agents = Current,

        /// <summary>
        /// Tasks the server ran on its own device (dispatcher, Miletia.Manager.Dispatcher): the current tasks list.
        /// </summary>
        RemoteCommand = Current,

        /// <summary>
        /// Names of the web manager (Miletia.Web.Manager): scheduled tasks are the interval and CRON
        /// configurations, recurrent tasks the interval ones; a change of the hidden-tasks
        /// setting refreshes the published and current lists.
        /// </summary>
        Scheduled = Interval | Cron,
        SCHEDULE = Scheduled,
        RecurrentTask = Interval,
        Domaine = Published | Current
    }
}
