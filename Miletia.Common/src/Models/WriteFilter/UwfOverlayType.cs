namespace Miletia.Common.Models.WriteFilter
{
    /// <summary>
    /// UWF overlay type.
    /// </summary>
    public enum UwfOverlayType
    {
        UWF_RAM,
        UWF_DISK,
        RAM,
        DISK,
        PAGEFILE,
        Ram
    }
}
