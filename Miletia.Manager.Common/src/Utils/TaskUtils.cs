/*
 * Helpers for TaskPoco: the name a task shows, and tests for finished and expired tasks. The
 * finished rule is kept as an expression tree and compiled for the single-task checks.
 */
using System;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Tasks;
using TaskState = Miletia.Manager.Common.Domain.Tasks.TaskPoco.TaskResponseState;

namespace Miletia.Manager.Common.Utils
{
    public static class TaskUtils
    {
        /// <summary>
        /// The first non-blank source wins: the template source's Name, then the localized text for
        /// LocalizedName, then Name, and finally the localized default entry.
        /// </summary>
        public static string GetName(this TaskPoco task)
        {
            var source = (TaskPoco)task.TemplateSource;
            if (!string.IsNullOrWhiteSpace(source?.Name))
                return source.Name;
            if (!string.IsNullOrWhiteSpace(task.LocalizedName))
                return Localization.Instance[task.LocalizedName];
            return string.IsNullOrWhiteSpace(task.Name) ? Localization.Instance["PublishTask_DefaultName"] : task.Name;
        }

        /// <summary>
        /// MinValue is always before now. Without the last clause, a Created or ForwardingWait task
        /// whose DateEnd is MinValue would count as finished.
        /// </summary>
        public static System.Linq.Expressions.Expression<System.Func<TaskPoco, bool>> IsFinished() =>
            t => t.DateEnd < System.DateTime.UtcNow &&
                    t.State != TaskState.Started &&
                    t.State != TaskState.Stopped &&
                    t.State != TaskState.Processed &&
                    !((t.State == TaskState.Created || t.State == TaskState.ForwardingWait) && t.DateEnd == DateTime.MinValue);

        /// <summary>
        /// A null task is neither finished nor expired. Expired means DateStop has been reached in
        /// UTC while the finished rule does not hold.
        /// </summary>
        public static bool IsFinished(this TaskPoco task) => task != null 
            && IsFinished().Compile()(task);
        public static bool IsExpired(this TaskPoco task) => task != null 
            && task.DateStop <= System.DateTime.UtcNow && !IsFinished().Compile()(task);
    }
}
