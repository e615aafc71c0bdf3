namespace Miletia.Adapter.Windows.Inventory.WMI.Enum
{
    /// <summary>
    /// Win32_PointingDevice.DeviceInterface; the name is what the inventory shows.
    /// </summary>
    public enum PointingDeviceInterface
    {
        Other = 1,
        Unknown = 2,
        Serial = 3,
        PS2 = 4,
        Infrared = 5,
        HPHIL = 6,
        BusMouse = 7,
        ADB = 8,
        BusMouseDB9 = 160,
        BusMouseMicroDIN = 161,
        USB = 162
    }
}
