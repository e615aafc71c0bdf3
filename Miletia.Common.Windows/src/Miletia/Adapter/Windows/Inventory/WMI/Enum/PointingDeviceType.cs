namespace Miletia.Adapter.Windows.Inventory.WMI.Enum
{
    /// <summary>
    /// Win32_PointingDevice.PointingType; the name is what the inventory shows.
    /// </summary>
    public enum PointingDeviceType
    {
        Other = 1,
        Unknown = 2,
        Mouse = 3,
        TrackBall = 4,
        TrackPoint = 5,
        GlidePoint = 6,
        TouchPad = 7,
        TouchScreen = 8,
        MouseOpticalSensor = 9
    }
}
