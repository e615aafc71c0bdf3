/*
 * Key-based configuration get and set, plus saving within a supplied DAO transaction.
 */
namespace Miletia.Dao.Wrapper
{
    public interface IWrapperDaoManagerConfiguration
    {
        string GetConfig(string key);

        void SetConfig(string key, string value);

        void SaveConfiguration(DaoTransaction daoTransaction);
    }
}
