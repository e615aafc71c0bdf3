using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Protocol;
using Xunit;

namespace MQTTnet.Tests
{
    /// <summary>Runs against the mosquitto started by .ci/mosquitto.sh (plain port anonymous, TLS port with a password).</summary>
    public class MqttClientTests
    {
        private static readonly string Host = Setting("MQTT_HOST", "localhost");
        private static readonly int Port = int.Parse(Setting("MQTT_PORT", "1883"));
        private static readonly int TlsPort = int.Parse(Setting("MQTT_TLS_PORT", "8883"));
        private static readonly string User = Setting("MQTT_USER", "miletia");
        private static readonly string Password = Setting("MQTT_PASSWORD", "miletia-ci");
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        private static string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;

        private static string NewTopic() => "miletia-tests/" + Guid.NewGuid().ToString("N");

        private static async Task<IMqttClient> ConnectAsync(MqttClientOptionsBuilder options, BlockingCollection<MqttApplicationMessage> received = null)
        {
            var client = new MqttFactory().CreateMqttClient();
            if (received != null)
            {
                client.ApplicationMessageReceivedAsync += e => { received.Add(e.ApplicationMessage); return Task.CompletedTask; };
            }
            await client.ConnectAsync(options.Build());
            return client;
        }

        private static MqttClientOptionsBuilder Tls(string password) => new MqttClientOptionsBuilder()
            .WithTcpServer(Host, TlsPort).WithTlsOptions(o => o.UseTls(true)).WithCredentials(User, password);

        private static MqttApplicationMessage Next(BlockingCollection<MqttApplicationMessage> received)
        {
            Assert.True(received.TryTake(out var message, Wait), "no message received");
            return message;
        }

        [Fact]
        public async Task SubscriberReceivesTopicAndPayloadOfAnotherClientsPublish()
        {
            var topic = NewTopic();
            var received = new BlockingCollection<MqttApplicationMessage>();
            using (var subscriber = await ConnectAsync(Tls(Password).WithClientId("sub-" + Guid.NewGuid().ToString("N")), received))
            using (var publisher = await ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer(Host, Port)))
            {
                var subscription = await subscriber.SubscribeAsync(new MqttClientSubscribeOptionsBuilder().WithTopicFilter(topic).Build());
                Assert.Equal(MqttClientSubscribeResultCode.GrantedQoS0, subscription.Items.Single().ResultCode);

                var result = await publisher.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(topic)
                    .WithPayload("hello").WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce).Build());

                Assert.Equal(MqttClientPublishReasonCode.Success, result.ReasonCode);
                var message = Next(received);
                Assert.Equal(topic, message.Topic);
                Assert.Equal("hello", Encoding.UTF8.GetString(message.Payload));
            }
        }

        [Fact]
        public async Task RetainedWillIsDeliveredWhenClientDrops()
        {
            var topic = NewTopic();
            var received = new BlockingCollection<MqttApplicationMessage>();
            using (var watcher = await ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer(Host, Port), received))
            {
                var subscribe = new MqttClientSubscribeOptionsBuilder().WithTopicFilter(topic).Build();
                await watcher.SubscribeAsync(subscribe);
                var dropping = await ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer(Host, Port).WithKeepAlivePeriod(TimeSpan.FromSeconds(5))
                    .WithWillTopic(topic).WithWillPayload("False").WithWillRetain(true).WithWillQualityOfServiceLevel(MqttQualityOfServiceLevel.AtMostOnce));

                dropping.Dispose();

                Assert.Equal("False", Encoding.UTF8.GetString(Next(received).Payload));
                // Subscribing again makes the broker resend what it retained for the topic.
                await watcher.SubscribeAsync(subscribe);
                Assert.Equal("False", Encoding.UTF8.GetString(Next(received).Payload));
                await watcher.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(topic).WithRetainFlag(true).Build());
            }
        }

        [Fact]
        public async Task WrongPasswordIsRefusedAsNotConnected()
        {
            var client = new MqttFactory().CreateMqttClient();
            MqttClientDisconnectedEventArgs disconnected = null;
            client.DisconnectedAsync += e => { disconnected = e; return Task.CompletedTask; };

            await Assert.ThrowsAnyAsync<Exception>(() => client.ConnectAsync(Tls("wrong-" + Password).Build()));

            Assert.False(client.IsConnected);
            Assert.False(disconnected.ClientWasConnected);
            Assert.Equal(MqttClientDisconnectReason.NotAuthorized, disconnected.Reason);
        }
    }
}
