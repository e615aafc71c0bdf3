namespace Miletia.Agent.Core
{
    /// <summary>
    /// Enumeration des modes de pulsations
    /// </summary>
    public enum PulseMode
    {
        /// <summary>
        /// Mode de pulsation inconnue
        /// </summary>
        Unknown,

        /// <summary>
        /// Mode de pulsation courte
        /// </summary>
        Short,

        /// <summary>
        /// Mode de pulsation longue
        /// </summary>
        Long
    }
}
