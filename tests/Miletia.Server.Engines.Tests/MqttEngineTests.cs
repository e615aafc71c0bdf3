using System;
using System.Collections.Concurrent;
using System.Text;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.ManagerMqtt;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Tests;
using MQTTnet;
using MQTTnet.Client;
using Xunit;

namespace Miletia.Server.Engines.Tests
{
    [Collection("Engines database")]
    public class MqttEngineTests
    {
        [Fact]
        public void EngineConnectsOverTlsPublishesPulseRetainedAndRecordsAnAgentState()
        {
            var broker = TestDatabase.ReadEnv(Environment.GetEnvironmentVariable("MQTT_DIR") ?? "/tmp/mosquitto-ci", "MQTT_HOST", "MQTT_PORT");
            var agentIdentifier = Guid.NewGuid();
            using (var context = DaoContext.Create())
            {
                var agent = new AgentPoco(agentIdentifier) { MachineName = "mqtt-agent" };
                context.Create<DaoAgent>().Save(agent);
                context.Create<DaoLastPulse>().Save(new LastPulsePoco(agent) { IsOnline = false, MqttConnected = false, LastPulse = DateTime.UtcNow });
            }

            var engine = MqttEngine.CreateInstance(new TestServer(), path => path);
            ((IDaoExtension)engine).Start();
            var root = MqttEngine.GetMqttInfo().MqttRootTopic;

            var received = new BlockingCollection<MqttApplicationMessage>();
            using (var client = new MqttFactory().CreateMqttClient())
            {
                client.ApplicationMessageReceivedAsync += e =>
                {
                    received.Add(e.ApplicationMessage);
                    return System.Threading.Tasks.Task.CompletedTask;
                };
                client.ConnectAsync(new MqttClientOptionsBuilder().WithClientId("engines-test-" + Guid.NewGuid().ToString("N"))
                    .WithTcpServer(broker["MQTT_HOST"], int.Parse(broker["MQTT_PORT"])).Build()).Wait();

                // The pulse is retained: a client subscribing after the engine connected still gets it.
                Assert.True(TestDatabase.WaitFor(() =>
                {
                    client.SubscribeAsync(new MqttClientSubscribeOptionsBuilder().WithTopicFilter(root + "/Settings/ShortPulse").Build()).Wait();
                    return received.TryTake(out var pulse, 2000) && Encoding.UTF8.GetString(pulse.Payload) == "\"00:02:00\"";
                }));

                client.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(root + "/devices/" + agentIdentifier + "/MqttState").WithPayload("true").Build()).Wait();
            }

            Assert.True(TestDatabase.WaitFor(() =>
            {
                using (var context = DaoContext.Create(true))
                {
                    var lastPulse = context.Create<DaoLastPulse>().GetByAgentIdentifier(agentIdentifier);
                    return lastPulse.MqttConnected && lastPulse.IsOnline;
                }
            }));
        }
    }
}
