/*
 * Holds three settable group-action callbacks and a read-only Result; TryDispatch takes a group id
 * and returns a bool.
 */
namespace Miletia.Dao.Utils
{
    public interface IGroupDispatcher<T>
    {
        UnassignedGroupActionHandler<T> UnassignedGroupAction { get; set; }

        RootGroupActionHandler<T> RootGroupAction { get; set; }

        SingleGroupActionHandler<T> SingleGroupAction { get; set; }

        T Result { get; }

        bool TryDispatch(int groupId);
    }
}
