namespace Miletia.Common.Models.DeviceConfiguration
{
    /// <summary>
    /// Action on a printer.
    /// </summary>
    public enum PrinterActions
    {
        Add,
        Delete,
        Rename,
        SetDefault
    }
}
