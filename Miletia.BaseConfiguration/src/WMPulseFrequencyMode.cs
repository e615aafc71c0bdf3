namespace Miletia.BaseConfiguration
{
    /// <summary>
    /// Values stored under ConfigurationManager.PULSE_FREQUENCY_MODE (same numbers as Utils.PulseFrequency:
    /// reactive, normal, eco); the automatic mode is the normal one.
    /// </summary>
    public enum WMPulseFrequencyMode
    {
        Reactive = 0,
        Standard = 1,
        Eco = 2,
        Auto = Standard
    }
}
