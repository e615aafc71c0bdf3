/*
 * Five patch management states, numbered implicitly from IncompatibleAgent (0) to Available (4).
 */
namespace Miletia.Dao.Models.PatchManagement
{
    public enum PatchManagementStatus
    {
        IncompatibleAgent,
        OutdatedAgent,
        NeedInventory,
        WindowsUpdateServiceDisabled,
        Available
    }
}
