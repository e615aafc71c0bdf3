/*
 * Typed cache view that returns a user's data, optionally loading it when missing.
 */
namespace Miletia.Common.Manager.UserDataCache
{
    public interface IUserDataCache<out T> : IUserDataCache
    {
        T GetData(int userId, bool loadIfNull = false);
    }
}
