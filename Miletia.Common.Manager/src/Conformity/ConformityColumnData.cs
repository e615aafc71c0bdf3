/*
 * Cached per-user row for one conformity template (name, description and id), plus the list type
 * that holds one user's rows in the cache.
 */
using Miletia.Common.Manager.UserDataCache;

namespace Miletia.Common.Manager.Conformity
{
    public class ConformityColumnData : IUserDataCacheItem
    {
        public const string DataType = "ConformityTemplate";

        public string Name { get; set; }
        public string Description { get; set; }
        public int Id { get; set; }
    }

    public class ConformityDataList : UserDataCacheList<ConformityColumnData>
    {
    }
}
