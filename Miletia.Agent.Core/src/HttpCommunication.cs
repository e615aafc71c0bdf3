using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Miletia.Common.Actions;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Communication;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Serialization;
using Miletia.Common.Utils;

namespace Miletia.Agent.Core
{
    /// <summary>
    /// The agent's side of the conversation with the manager handler (Handler.ashx): each call
    /// posts a serialized ExtendedWrapper carrying the agent identifier and identity (by which the
    /// manager finds the agent) and reads back the wrapped answer.
    /// </summary>
    public class HttpCommunication : ICommunication
    {
        private readonly IAgentService service;
        private readonly ITransport transport;

        public HttpCommunication(IAgentService service)
        {
            this.service = service;
            this.transport = new TransportHttp(service.AgentConfiguration.ManagerHandlerURL.ToString().TrimEnd('/'));
        }

        public object Hello(AgentInfo agentInfo)
        {
            return Send("hello", agentInfo, out _) as HelloResult;
        }

        public List<Task> GetTasksQueue(int pulseFrequency, bool isProcessingCommands, bool mqttIsConnected, out bool serverResponded)
        {
            var result = Send("gettasksqueue", new object[] { pulseFrequency, isProcessingCommands, mqttIsConnected }, out serverResponded);
            return result is IList<Task> tasks ? new List<Task>(tasks) : new List<Task>();
        }

        public bool AckCommands(IList<Guid> guids)
        {
            return Send("ackcommands", guids, out _) is bool acked && acked;
        }

        public bool SendResponse(CommandResponse response)
        {
            return Send("sendresponse", response, out _) is bool sent && sent;
        }

        public bool? SendResponseMonitoring(CommandResponse response)
        {
            var result = Send("sendresponsemonitoring", response, out var responded);
            return !responded ? false : result as bool?;
        }

        public bool SendDeviceStatus(IDeviceStatus deviceStatus)
        {
            return Send("sendresponse", deviceStatus, out _) is bool sent && sent;
        }

        public bool Goodbye(AgentStopReason reason)
        {
            return Send("goodbye", reason, out _) is bool done && done;
        }

        /// <summary>
        /// Returns the unwrapped answer, or null when the manager could not be reached or sent
        /// nothing back; responded tells those two apart.
        /// </summary>
        private object Send(string method, object payload, out bool responded)
        {
            responded = false;
            var serializer = Serializer.GetSerializer();
            var data = serializer.Serialize(new ExtendedWrapper(service.AgentInfo?.AgentIdentity, payload) { Revision = "rev-2", AgentIdentifier = service.AgentIdentifier });
            ServicePointManager.ServerCertificateValidationCallback += TransportHttp.ValidateRemoteCertificate;
            try
            {
                var result = transport.Send(method, NetworkTools.GetWebProxy(service.AgentConfiguration), data);
                if (result is Exception exception)
                {
                    Logger.GetLogger(this).Warn(string.Format("The request {0} to the manager failed: {1}", method, exception.Message));
                    return null;
                }

                responded = true;
                using (var stream = (Stream)result)
                using (var buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    if (buffer.Length == 0)
                    {
                        return null;
                    }
                    buffer.Position = 0;
                    var answer = serializer.DeSerialize(buffer);
                    return answer is Wrapper wrapper ? wrapper.Object : answer;
                }
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback -= TransportHttp.ValidateRemoteCertificate;
            }
        }
    }
}
