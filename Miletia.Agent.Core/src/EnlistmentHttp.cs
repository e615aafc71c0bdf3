using System;
using System.IO;
using System.Net;
using Miletia.Common.Agent;
using Miletia.Common.Communication;
using Miletia.Common.Enlistment;
using Miletia.Common.Logging;
using Miletia.Common.Serialization;

namespace Miletia.Agent.Core
{
    /// <summary>
    /// Enrolment with a manager through its enlistmenthandler.ashx: add or remove the agent and
    /// fetch the manager certificate the agent pins.
    /// </summary>
    public class EnlistmentHttp
    {
        private readonly IAgentService service;
        private readonly TransportHttp transport;
        private readonly WebProxy proxy;

        public EnlistmentHttp(IAgentService service, string hostUrl, WebProxy proxy)
        {
            this.service = service;
            this.proxy = proxy;
            this.transport = new TransportHttp(hostUrl.TrimEnd('/') + "/enlistmenthandler.ashx");
        }

        public Enlistment AddAgent(AgentInfo agentInfo)
        {
            return Send("addagent", agentInfo) as Enlistment;
        }

        public bool RemoveAgent(Guid agentIdentifier)
        {
            return Send("removeagent", agentIdentifier) is bool removed && removed;
        }

        /// <summary>
        /// Writes the certificate of the given serial number to destPath; false when the manager
        /// has none or cannot be reached.
        /// </summary>
        public bool GetCertificat(string serialNumber, string destPath)
        {
            if (!(Send("getcertificat", serialNumber) is byte[] certificate) || certificate.Length == 0)
            {
                return false;
            }
            File.WriteAllBytes(destPath, certificate);
            return true;
        }

        private object Send(string method, object payload)
        {
            var serializer = Serializer.GetSerializer();
            var data = serializer.Serialize(new ExtendedWrapper(service?.AgentInfo?.AgentIdentity, payload) { Revision = "rev-2", AgentIdentifier = service?.AgentIdentifier ?? Guid.Empty });
            ServicePointManager.ServerCertificateValidationCallback += TransportHttp.ValidateRemoteCertificate;
            try
            {
                var result = transport.Send(method, proxy, data);
                if (result is Exception exception)
                {
                    Logger.GetLogger(this).Warn(string.Format("The enlistment request {0} failed: {1}", method, exception.Message));
                    return null;
                }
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
