namespace Miletia.BaseConfiguration
{
    /// <summary>
    /// Values of the 0/1 settings such as ConfigurationManager.PULSE_CUSTOM.
    /// </summary>
    public enum YesOrNo
    {
        No = 0,
        Yes = 1
    }
}
