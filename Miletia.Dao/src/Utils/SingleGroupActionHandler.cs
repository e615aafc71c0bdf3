/*
 * Covariant delegate that produces a T from one GroupManual; it types
 * IGroupDispatcher.SingleGroupAction.
 */
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.Dao.Utils
{
    public delegate T SingleGroupActionHandler<out T>(GroupManual group);
}
