namespace Miletia.Common.Windows
{
    /// <summary>
    /// Which write filters (EWF, FBWF, UWF) are installed on the device.
    /// </summary>
    public class WriteFiltersAvailability
    {
        public bool EwfIsAvailable { get; set; }
        public bool FbwfIsAvailable { get; set; }
        public bool UwfIsAvailable { get; set; }
    }
}
