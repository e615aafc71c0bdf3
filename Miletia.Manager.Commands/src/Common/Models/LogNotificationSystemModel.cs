/*
 * Serializable payload for logging a notification: its TypeNotif and CategoryNotif, the agent,
 * policy, task and incident ids it relates to, and a creation time.
 */
using System;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Common.Models
{
    [Serializable]
    public class LogNotificationSystemModel : IModelCommand
    {
        public LogNotificationSystemModel()
        {
            
        }

        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }
        public string Message { get; set; }

        public TypeNotif Type { get; set; }
        public CategoryNotif Category { get; set; }
        public int Agent { get; set; }
        public int Policy { get; set; }
        public int Task { get; set; }
        public int Incident { get; set; }
        /// <summary>
        /// The constructor leaves this unset, so it stays DateTime.MinValue unless the sender fills
        /// it.
        /// </summary>
        public DateTime CreateDate { get; set; }
    }
}
