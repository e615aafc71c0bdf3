/*
 * Rebuilds the custom-field column cache. Under each user id from SessionManager.Instance.Users it
 * stores the not-removed custom fields that ScopeUtils places in that user's scope. It uses a
 * DaoFactory created once per cache instance and a read-only DaoTransaction from that factory.
 */
using System.Linq;
using Miletia.Manager.Common.Domain.Inventory.CustomField;
using Miletia.Dao;
using Miletia.Manager.Common;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.WebManager;
using Miletia.Common.Manager.CustomField;

namespace Miletia.Common.Manager.UserDataCache
{
    public class CustomFieldColumnsCache : UserDataCache<CustomFieldDataList, CustomFieldColumnData>
    {
        private readonly DaoFactory _daoFactory;

        public CustomFieldColumnsCache()
        {
            _daoFactory = new DaoFactory();
        }

        protected override void FetchData()
        {
            DaoTransaction transactionDao = _daoFactory.CreateDaoTransaction();
            transactionDao.IsReadOnly = true;

            DaoUser daoUser = _daoFactory.CreateDaoUser(transactionDao);
            DaoCustomField daoCustomField = _daoFactory.CreateDaoCustomField(transactionDao);

            var users = daoUser.GetAllFromUsernames(SessionManager.Instance.Users);
            // Loaded once and then filtered for each user. ToList below materializes each user's
            // rows before they are stored.
            var customFields = daoCustomField.GetNotRemoved();

            foreach (var user in users)
            {
                var dataList = customFields.Where(x => ScopeUtils.IsCustomFieldInScope(x.Id, user, daoCustomField)).Select(x => new CustomFieldColumnData
                {
                    Id = x.Id,
                    Description = x.Description,
                    CustomFieldName = x.CustomFieldName,
                    CustomFieldType = x.CustomFieldType
                }).ToList();

                // A user with no fields in scope is stored with an empty list.
                AddData(user.Id, new CustomFieldDataList(dataList));
            }
        }
    }
}
