// Replacement for MQTTnet 4's client API, written for this project from its callers (Miletia.Common MqttSubscriptionRetry,
// Miletia.ManagerMqtt MqttEngine): the factory, options and builders, messages, results, event arguments and exceptions they use.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using MQTTnet.Client;
using MQTTnet.Protocol;

namespace MQTTnet
{
    public sealed class MqttFactory
    {
        public IMqttClient CreateMqttClient() => new MqttClient();
    }

    public sealed class MqttApplicationMessage
    {
        public string Topic { get; internal set; }
        public byte[] Payload { get; internal set; } = new byte[0];
        internal MqttQualityOfServiceLevel QualityOfServiceLevel;
        internal bool Retain;
    }

    public sealed class MqttApplicationMessageBuilder
    {
        private readonly MqttApplicationMessage _message = new MqttApplicationMessage();

        public MqttApplicationMessageBuilder WithTopic(string topic) { _message.Topic = topic; return this; }
        public MqttApplicationMessageBuilder WithPayload(byte[] payload) { _message.Payload = payload ?? new byte[0]; return this; }
        public MqttApplicationMessageBuilder WithPayload(string payload) => WithPayload(payload == null ? null : Encoding.UTF8.GetBytes(payload));
        public MqttApplicationMessageBuilder WithQualityOfServiceLevel(MqttQualityOfServiceLevel level) { _message.QualityOfServiceLevel = level; return this; }
        public MqttApplicationMessageBuilder WithRetainFlag(bool retain = true) { _message.Retain = retain; return this; }
        public MqttApplicationMessage Build() => _message;
    }
}

namespace MQTTnet.Protocol
{
    public enum MqttQualityOfServiceLevel { AtMostOnce, AtLeastOnce, ExactlyOnce }
}

namespace MQTTnet.Exceptions
{
    public class MqttCommunicationException : Exception
    {
        public MqttCommunicationException(string message, Exception innerException = null) : base(message, innerException) { }
    }

    public class MqttCommunicationTimedOutException : MqttCommunicationException
    {
        public MqttCommunicationTimedOutException() : base("The MQTT operation timed out.") { }
    }
}

namespace MQTTnet.Client
{
    public enum MqttProtocolVersion { V311 = 4 }

    public sealed class MqttClientOptions
    {
        internal string ClientId, UserName, Password, Host, WillTopic;
        internal int Port = 1883;
        internal AddressFamily AddressFamily;
        internal bool UseTls, WillRetain, CleanSession = true;
        internal byte[] WillPayload;
        internal MqttQualityOfServiceLevel WillQualityOfServiceLevel;
        internal TimeSpan KeepAlivePeriod = TimeSpan.FromSeconds(15);

        /// <summary>Bounds each wait for a broker answer (CONNACK, SUBACK, PUBACK).</summary>
        public TimeSpan Timeout { get; internal set; } = TimeSpan.FromSeconds(10);
        public MqttProtocolVersion ProtocolVersion => MqttProtocolVersion.V311;
    }

    public sealed class MqttClientOptionsBuilder
    {
        private readonly MqttClientOptions _options = new MqttClientOptions();

        public MqttClientOptionsBuilder WithClientId(string clientId) { _options.ClientId = clientId; return this; }
        public MqttClientOptionsBuilder WithCredentials(string userName, string password) { _options.UserName = userName; _options.Password = password; return this; }
        public MqttClientOptionsBuilder WithCleanSession(bool cleanSession = true) { _options.CleanSession = cleanSession; return this; }
        public MqttClientOptionsBuilder WithKeepAlivePeriod(TimeSpan period) { _options.KeepAlivePeriod = period; return this; }
        public MqttClientOptionsBuilder WithWillTopic(string topic) { _options.WillTopic = topic; return this; }
        public MqttClientOptionsBuilder WithWillPayload(string payload) { _options.WillPayload = Encoding.UTF8.GetBytes(payload ?? ""); return this; }
        public MqttClientOptionsBuilder WithWillQualityOfServiceLevel(MqttQualityOfServiceLevel level) { _options.WillQualityOfServiceLevel = level; return this; }
        public MqttClientOptionsBuilder WithWillRetain(bool retain = true) { _options.WillRetain = retain; return this; }

        public MqttClientOptionsBuilder WithTcpServer(string host, int port, AddressFamily addressFamily = AddressFamily.Unspecified)
        {
            _options.Host = host;
            _options.Port = port;
            _options.AddressFamily = addressFamily;
            return this;
        }

        public MqttClientOptionsBuilder WithTlsOptions(Action<MqttClientTlsOptionsBuilder> configure)
        {
            var tls = new MqttClientTlsOptionsBuilder();
            configure(tls);
            _options.UseTls = tls.Enabled;
            return this;
        }

        public MqttClientOptions Build() => _options;
    }

    /// <summary>TLS runs over SslStream with the system's certificate validation (chain and host name).</summary>
    public sealed class MqttClientTlsOptionsBuilder
    {
        internal bool Enabled;

        public MqttClientTlsOptionsBuilder UseTls(bool useTls = true) { Enabled = useTls; return this; }
    }

    public sealed class MqttTopicFilter
    {
        public string Topic { get; internal set; }
    }

    public sealed class MqttClientSubscribeOptions
    {
        internal readonly List<MqttTopicFilter> TopicFilters = new List<MqttTopicFilter>();
    }

    public sealed class MqttClientSubscribeOptionsBuilder
    {
        private readonly MqttClientSubscribeOptions _options = new MqttClientSubscribeOptions();

        /// <summary>Every filter is requested at QoS 0.</summary>
        public MqttClientSubscribeOptionsBuilder WithTopicFilter(string topic) { _options.TopicFilters.Add(new MqttTopicFilter { Topic = topic }); return this; }
        public MqttClientSubscribeOptions Build() => _options;
    }

    /// <summary>The SUBACK return codes of MQTT 3.1.1.</summary>
    public enum MqttClientSubscribeResultCode { GrantedQoS0 = 0x00, GrantedQoS1 = 0x01, GrantedQoS2 = 0x02, UnspecifiedError = 0x80 }

    public sealed class MqttClientSubscribeResultItem
    {
        public MqttTopicFilter TopicFilter { get; internal set; }
        public MqttClientSubscribeResultCode ResultCode { get; internal set; }
    }

    public sealed class MqttClientSubscribeResult
    {
        public ushort PacketIdentifier { get; internal set; }
        /// <summary>Always null: MQTT 3.1.1 brokers send no reason string.</summary>
        public string ReasonString => null;
        public IReadOnlyCollection<MqttClientSubscribeResultItem> Items { get; internal set; }
    }

    public enum MqttClientPublishReasonCode { Success = 0 }

    public sealed class MqttClientPublishResult
    {
        public MqttClientPublishReasonCode ReasonCode => MqttClientPublishReasonCode.Success;
    }

    /// <summary>CONNACK refusals of MQTT 3.1.1 and the client's own reasons, numbered as MQTT 5 reason codes.</summary>
    public enum MqttClientDisconnectReason
    {
        NormalDisconnection = 0x00,
        UnspecifiedError = 0x80,
        UnsupportedProtocolVersion = 0x84,
        ClientIdentifierNotValid = 0x85,
        BadUserNameOrPassword = 0x86,
        NotAuthorized = 0x87,
        ServerUnavailable = 0x88,
        KeepAliveTimeout = 0x8D
    }

    public sealed class MqttClientConnectedEventArgs { }

    public sealed class MqttClientDisconnectedEventArgs
    {
        internal MqttClientDisconnectedEventArgs(bool clientWasConnected, MqttClientDisconnectReason reason, Exception exception)
        {
            ClientWasConnected = clientWasConnected;
            Reason = reason;
            Exception = exception;
        }

        /// <summary>False when the connect attempt itself failed or was refused.</summary>
        public bool ClientWasConnected { get; }
        public MqttClientDisconnectReason Reason { get; }
        public Exception Exception { get; }
    }

    public sealed class MqttApplicationMessageReceivedEventArgs
    {
        internal MqttApplicationMessageReceivedEventArgs(MqttApplicationMessage applicationMessage) { ApplicationMessage = applicationMessage; }

        public MqttApplicationMessage ApplicationMessage { get; }
    }
}
