/*
 * Returns DaoHelper.CurrentHelper, which DaoTransaction's OpenSession fetches on every call.
 */
namespace Miletia.Dao.Wrapper
{
    public class WrapperDaoHelper : IWrapperDaoHelper
    {
        public IDaoHelper GetDaoHelper()
        {
            return DaoHelper.CurrentHelper;
        }
    }
}
