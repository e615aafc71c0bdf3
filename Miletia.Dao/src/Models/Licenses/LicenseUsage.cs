/*
 * Integer device counts: licensed and total, with separate Android and scoped figures.
 */
namespace Miletia.Dao.Models.Licenses
{
    public class LicenseUsage
    {
        public int LicensedAndroidDevices { get; set; }
        public int TotalAndroidDevices { get; set; }
        public int ScopedLicensedDevices { get; set; }
        public int LicensedDevices { get; set; }
        public int TotalDevices { get; set; }
    }
}
