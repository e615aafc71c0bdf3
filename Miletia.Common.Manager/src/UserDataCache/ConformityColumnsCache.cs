/*
 * Rebuilds the conformity-template column cache. For each username in
 * SessionManager.Instance.Users it loads the user, keeps the templates that ScopeUtils places in
 * that user's scope, and stores them under the user's id. All queries run inside one read-only
 * DaoContext. UserDataCache.PopulateData invokes it under the cache lock, after clearing the
 * cache.
 */
using Miletia.Manager.Common.Domain.Conformity;
using Miletia.Dao;
using Miletia.Dao.Repository.Conformity;
using Miletia.Dao.Repository.WebManager;
using Miletia.Manager.Common;
using System.Linq;
using System.Collections.Generic;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Common.Manager.UserDataCache
{
    public class ConformityColumnsCache : UserDataCache<Conformity.ConformityDataList, Conformity.ConformityColumnData>
    {
        protected override void FetchData()
        {
            Conformity.ConformityDataList dataList = null;

            using (var context = DaoContext.Create())
            {
                context.Transaction.IsReadOnly = true;

                DaoConformity daoConformity = context.Create<DaoConformity>();

                foreach (UserPoco user in context.Create<DaoUser>().GetAllFromUsernames(SessionManager.Instance.Users))
                {
                    // Each user gets a fresh list, so rows never carry over between users. A user
                    // with no templates in scope still gets an empty list.
                    dataList = new Conformity.ConformityDataList();

                    // GetAll is queried again for every user, and the scope check receives the
                    // shared context.
                    IEnumerable<ConformityTemplatePoco> conformityTemplatePocos = daoConformity.GetAll().Where(x => ScopeUtils.IsConformityTemplateInScope(x.Id, user, context));
                    
                    foreach (var conformityTemplatePoco in conformityTemplatePocos)
                    {
                        Conformity.ConformityColumnData columnData = new Conformity.ConformityColumnData()
                        {
                            Name = conformityTemplatePoco.Name,
                            Description = conformityTemplatePoco.Description,
                            Id = conformityTemplatePoco.Id
                        };

                        dataList.Add(columnData);
                    }

                    AddData(user.Id, dataList);
                }
            }
        }
    }
}
