/*
 * List held in a user data cache that reports whether it has values.
 */
namespace Miletia.Common.Manager.UserDataCache
{
    public interface IUserDataCacheList
    {
        bool HasValues { get; }
    }
}
