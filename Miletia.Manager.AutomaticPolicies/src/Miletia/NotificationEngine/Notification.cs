/*
 * Holds one notification's data: its target, trigger type, publisher details, title parts, related
 * ids and a timestamped list of string events, as a serializable type implementing
 * IAsyncRequestData.
 */
using System;
using System.Collections.Generic;
using Miletia.Async;
using Miletia.Common.AutomaticPolicies;

namespace Miletia.NotificationEngine
{
    [Serializable]
    public class Notification : IAsyncRequestData
    {
        /// <summary>
        /// Both lists start empty rather than null, so callers can add to them right after
        /// construction, though a setter can still replace them.
        /// </summary>
        public Notification()
        {
            Events = new List<Tuple<string, DateTime>>();
            NotificationsIds = new List<int>();
        }

        public int Id { get; set; }

        public DateTime CreationDate { get; set; }

        public int TargetId { get; set; }

        public IList<int> NotificationsIds { get; set; }

        public string ViewDetailsLink { get; set; }

        public string Publisher { get; set; }

        public string PublisherLink { get; set; }

        public object[] Title { get; set; }

        public TargetType TargetType { get; set; }

        public TriggerType Type { get; set; }

        public IList<Tuple<string, DateTime>> Events { get; set; }
    }
}
