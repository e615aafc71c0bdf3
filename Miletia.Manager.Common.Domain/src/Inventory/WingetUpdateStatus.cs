/*
 * Winget package check result: none found, up to date, or update available.
 */
namespace Miletia.Manager.Common.Domain.Inventory
{
    public enum WingetUpdateStatus
    {
        NoPackageFound = 0,
        UpToDate = 1,
        UpdateAvailable = 2
    }
}
