/*
 * Forwards configuration reads and writes by key to DaoManagerConfiguration's static methods.
 * Saving builds a DaoManagerConfiguration bound to the given DaoTransaction and calls
 * SaveCurrentConfiguration on it.
 */
using Miletia.Dao.Repository.WebManager;

namespace Miletia.Dao.Wrapper
{
    public class WrapperDaoManagerConfiguration : IWrapperDaoManagerConfiguration
    {
        public string GetConfig(string key)
        {
            return DaoManagerConfiguration.GetConfig(key);
        }

        public void SetConfig(string key, string value)
        {
            DaoManagerConfiguration.SetConfig(key, value);
        }

        public void SaveConfiguration(DaoTransaction transaction)
        {
            var config = new DaoManagerConfiguration(transaction);
            config.SaveCurrentConfiguration();
        }

    }
}
