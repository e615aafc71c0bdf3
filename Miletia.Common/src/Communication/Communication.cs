namespace Miletia.Common.Communication
{
    /// <summary>
    /// The provider of the agent's conversation with the manager (the transport).
    /// </summary>
    public static class Communication
    {
        /// <summary>
        /// Forgets what the transport holds of the previous manager (its certificate), before the agent talks to a new address.
        /// </summary>
        public static void ResetCommunicationProvider()
        {
            new TransportHttp(null).RemoveCertificate();
        }
    }
}
