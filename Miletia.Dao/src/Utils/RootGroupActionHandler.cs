/*
 * Parameterless covariant delegate that types IGroupDispatcher's RootGroupAction callback.
 */
namespace Miletia.Dao.Utils
{
    public delegate T RootGroupActionHandler<out T>();
}
