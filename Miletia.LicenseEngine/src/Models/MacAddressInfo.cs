/*
 * One network adapter's address, device id and kind; CheckLicenseKey compares only the address
 * strings.
 */
#region

using System;

#endregion

namespace Miletia.LicenseEngine.Models
{
    /// <summary>
    /// Values are powers of two, so flags combine: Physical | USB is 9.
    /// </summary>
    [Serializable]
    [Flags]
    public enum MacAddressType
    {
        Physical = 1,
        Virtual = 2,
        PCI = 4,
        USB = 8
    }

    [Serializable]
    public class MacAddressInfo
    {
        public string MacAddress { get; set; }
        public string DeviceId { get; set; }
        public MacAddressType Type { get; set; }
    }
}
