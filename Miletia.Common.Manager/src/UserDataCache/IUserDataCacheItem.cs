/*
 * Cached item identified by an integer Id that can be set.
 */
namespace Miletia.Common.Manager.UserDataCache
{
    public interface IUserDataCacheItem
    {
        int Id { get; set; }
    }
}
