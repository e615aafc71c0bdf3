/*
 * Per-user data cache that reports whether it has data and can be filled.
 */
using Miletia.Async;

namespace Miletia.Common.Manager.UserDataCache
{
    public interface IUserDataCache
    {
        bool HasData(int userId);

        void PopulateData(AsyncRequestEngine asyncEngine = null);
    }
}
