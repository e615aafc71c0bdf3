/*
 * Stores a Pub/Sub notification: its subscription, raw message, creation date, an error text and a
 * Skip flag. DaoAndroidPubSubNotification picks the lowest-id row whose Skip is false.
 */
using System;
using Miletia.AndroidDevicesManagement.gapi.models.pubsub;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.AndroidDevicesManagement.Dao.Pocos
{
    [System.Serializable]
    public class AndroidPubSubNotificationPoco : Entity
    {
        public virtual DateTime CreationDate { get; set; }

        public virtual string Subscription { get; set; }

        public virtual PubSubMessage RawMessage { get; set; }

        public virtual string Error { get; set; }

        public virtual bool Skip { get; set; }
    }
}
