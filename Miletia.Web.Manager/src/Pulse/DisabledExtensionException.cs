using System;

namespace Miletia.Web.Manager.Pulse
{
    /// <summary>
    /// Thrown by a DAO extension's Start when its settings leave it switched off.
    /// </summary>
    public class DisabledExtensionException : Exception
    {
        public DisabledExtensionException(string message) : base(message)
        {
        }
    }
}
