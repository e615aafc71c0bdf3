/*
 * Covariant delegate that computes a T from a group array and an unassigned-inclusion flag.
 */
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.Dao.Utils
{
    public delegate T GroupActionHandler<out T>(GroupManual[] groups, bool includeUnassigned);
}
