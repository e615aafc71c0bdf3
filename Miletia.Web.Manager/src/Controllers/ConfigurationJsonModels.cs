/*
 * Plain data holders with public get and set properties and no behaviour of their own. Nothing in
 * them validates values, so any string or int, including null or a negative number, is kept
 * exactly as assigned.
 */
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Web.Manager.Controllers
{
    public class DegradedDevicesInformation
    {
        public string PulseFrequency { get; set; }

        public int CountAgentOnlineNotConnectMqtt { get; set; }
    }

    public class P2PConfiguration
    {
        public bool P2PStatus { get; set; }

        public int P2PPort { get; set; }
    }

    public class FileTransferConfigurationJson
    {
        public int SpeedDownload { get; set; }

        public int SpeedUpload { get; set; }
    }

    public class PulseValueJson
    {
        public string Result { get; set; }

        public string Eco { get; set; }

        public string Standard { get; set; }

        public string Reactif { get; set; }

        public string Custom { get; set; }
    }

    public class AuthenticationValueJson
    {
        public string Result { get; set; }

        public AuthenticationMode AuthenticationType { get; set; }
    }

    public class MailJson
    {
        public string Email { get; set; }

        /// <summary>
        /// MailJson has only this constructor and no parameterless one, so each instance gets its
        /// email when created, stored as given, null included.
        /// </summary>
        public MailJson(string email)
        {
            Email = email;
        }
    }
}
