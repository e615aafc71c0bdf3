/*
 * Bit flags for policy management modes. Each base mode owns one bit, and the groups are ORs of
 * those bits; for example, CompanyOwned is 2 | 4 | 8 = 14 and All is 15.
 */
using System;

namespace Miletia.AndroidDevicesManagement.Dao.Pocos
{
    [Flags]
    public enum AndroidManagementType
    {
        None = 0,
        BringYourOwnDevice = 1,
        CompanyOwnedWorkProfile = 1 << 1,
        FullyManaged = 1 << 2,
        Dedicated = 1 << 3,
        WorkProfile = BringYourOwnDevice | CompanyOwnedWorkProfile,
        CompanyOwned = CompanyOwnedWorkProfile | FullyManaged | Dedicated,
        All = BringYourOwnDevice | CompanyOwnedWorkProfile | FullyManaged | Dedicated
    }
}
