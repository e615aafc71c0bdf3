/*
 * Holds counts of policy-compliant and non-compliant devices.
 */
namespace Miletia.AndroidDevicesManagement.Dao.Models
{
    public class AndroidComplianceModel
    {
        public int CompliantDevices { get; set; }

        public int NotCompliantDevices { get; set; }
    }
}
