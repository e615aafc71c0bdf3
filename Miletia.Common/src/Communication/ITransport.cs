/*
 * Sends a byte payload for a method name through a WebProxy; it can also remove a certificate.
 */
using System.Net;

namespace Miletia.Common.Communication
{
    public interface ITransport
    {
        object Send(string methodName, WebProxy webProxy, byte[] bytes = null);
        void RemoveCertificate();
    }
}
