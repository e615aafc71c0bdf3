namespace Miletia.Adapter.Windows.Inventory.WMI.Enum
{
    /// <summary>
    /// Win32_PortConnector.PortType; the name is what the inventory shows.
    /// </summary>
    public enum PortConnectorType
    {
        None = 0,
        ParallelPortXTATCompatible = 1,
        ParallelPortPS2 = 2,
        ParallelPortECP = 3,
        ParallelPortEPP = 4,
        ParallelPortECPEPP = 5,
        SerialPortXTATCompatible = 6,
        SerialPort16450Compatible = 7,
        SerialPort16550Compatible = 8,
        SerialPort16550ACompatible = 9,
        SCSIPort = 10,
        MIDIPort = 11,
        JoyStickPort = 12,
        KeyboardPort = 13,
        MousePort = 14,
        SSASCSI = 15,
        USB = 16,
        FireWire = 17,
        PCMCIATypeI = 18,
        PCMCIATypeII = 19,
        PCMCIATypeIII = 20,
        CardBus = 21,
        AccessBusPort = 22,
        SCSIII = 23,
        SCSIWide = 24,
        PC98 = 25,
        PC98Hireso = 26,
        PCH98 = 27,
        VideoPort = 28,
        AudioPort = 29,
        ModemPort = 30,
        NetworkPort = 31,
        Compatible8251 = 32,
        FIFOCompatible8251 = 33
    }
}
