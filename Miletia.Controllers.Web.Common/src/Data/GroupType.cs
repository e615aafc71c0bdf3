/*
 * Four-member enum, from Unassigned at 0, the default, to ActiveDirectory at 3.
 */
namespace Miletia.Controllers.Web.Common.Data
{
    public enum GroupType
    {
        Unassigned,
        AllDevices,
        Static,
        ActiveDirectory
    }
}
