using System;
using System.Net;
using System.Net.Sockets;

namespace Miletia.Web.Manager.Models.Account
{
    /// <summary>
    /// Tells where a client address comes from: the host name the DNS gives for it, or the
    /// address itself when it has none.
    /// </summary>
    public class Locator
    {
        private readonly string _address;

        public Locator(string address)
        {
            _address = address;
        }

        public string RetrieveLocation()
        {
            IPAddress ip;
            if (!IPAddress.TryParse(_address ?? string.Empty, out ip))
                return _address;

            try
            {
                var host = Dns.GetHostEntry(ip).HostName;
                return string.IsNullOrWhiteSpace(host) || host == _address ? _address : $"{host} ({_address})";
            }
            catch (SocketException)
            {
                return _address;
            }
            catch (ArgumentException)
            {
                return _address;
            }
        }
    }
}
