/*
 * Each notification row keeps its creation date, the subscription it arrived on and the whole
 * PubSubMessage serialized as JSON; the subscription and message are required. Error and Skip sit
 * in the same row next to the message, and Error may be null.
 */
using FluentNHibernate.Mapping;
using Miletia.AndroidDevicesManagement.Dao.Pocos;
using Miletia.AndroidDevicesManagement.gapi.models.pubsub;
using Miletia.Dao.Utils;

namespace Miletia.AndroidDevicesManagement.Dao.Mappings
{
    /// <summary>
    /// This table is used to store PubSub notifications received from
    /// Android Management (e.g. device settings change).
    /// </summary>
    public class AndroidPubSubNotificationMap : ClassMap<AndroidPubSubNotificationPoco>
    {
        public const string TABLE_NAME = "wp_android_pubsub_notifications";
        private const string SUFFIX = "android_pubsub_notifications";

        public AndroidPubSubNotificationMap()
        {
            Table(TABLE_NAME);

            Id(x => x.Id);

            Map(x => x.CreationDate).Column("CreationDate").AsUtcDateTime();
            Map(x => x.Subscription).Column("Subscription").Not.Nullable();
            Map(x => x.RawMessage).Column("RawMessage").Not.Nullable().AsJson<PubSubMessage>();
            Map(x => x.Error).Column("Error");
            Map(x => x.Skip).Column("Skip").AsBoolean(true);
        }
    }
}
