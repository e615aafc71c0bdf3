/*
 * Contract that exposes a DAO helper through a single accessor.
 */
namespace Miletia.Dao.Wrapper
{
    public interface IWrapperDaoHelper
    {
        IDaoHelper GetDaoHelper();
    }
}
