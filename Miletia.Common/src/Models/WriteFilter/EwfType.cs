namespace Miletia.Common.Models.WriteFilter
{
    /// <summary>
    /// EWF overlay type.
    /// </summary>
    public enum EwfType
    {
        EWF_RAM,
        EWF_DISK,
        EWF_RAM_REG,
        ewfuwf
    }
}
