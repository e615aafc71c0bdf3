/*
 * Parameterless covariant delegate that types IGroupDispatcher's UnassignedGroupAction callback.
 */
namespace Miletia.Dao.Utils
{
    public delegate T UnassignedGroupActionHandler<out T>();
}
