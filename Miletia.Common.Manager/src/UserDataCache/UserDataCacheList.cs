/*
 * A list of user cache items whose HasValues reports whether it holds any.
 */
using System.Collections.Generic;

namespace Miletia.Common.Manager.UserDataCache
{
    public abstract class UserDataCacheList : List<IUserDataCacheItem>, IUserDataCacheList
    {
        public bool HasValues
        {
            get
            {
                return Count != 0;
            }
        }
    }
}
