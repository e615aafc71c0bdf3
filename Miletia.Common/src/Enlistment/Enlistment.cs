/*
 * Serializable data holder that pairs manager and agent identifiers with a path, a hash and
 * network endpoint values.
 */
using System;

namespace Miletia.Common.Enlistment
{
    [Serializable]
    public class Enlistment
    {
        public Guid ManagerGuid { get; set; }
        public Guid AgentIdentifier { get; set; }

        public string Path { get; set; }
        public string Hash { get; set; }

        public string Ip { get; set; }
        public int Port { get; set; }
        public int PortSSL { get; set; }
        public int PulseInfo { get; set; }

        public Enlistment() { }

        /// <summary>
        /// Ip, AgentIdentifier and PulseInfo keep their defaults here, while PortSSL defaults to
        /// 443 and Hash to an empty string.
        /// </summary>
        public Enlistment(Guid guid, string path, int port, int portSSL = 443, string hash = "")
        {
            ManagerGuid = guid;
            Path = path;
            Hash = hash;
            Port = port;
            PortSSL = portSSL;
        }
    }
}
