/*
 * Reads and cleans up report definitions through the session inherited from DaoBase. Device-list
 * reports are visible to a user when owned by them or shared, and name checks use that same scope;
 * removing a user deletes their unshared reports and keeps shared ones with no owner.
 */
using System.Linq;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Dao.Repository.Common
{
    public class DaoReporting : DaoBase<ReportingPoco, int>
    {
        #region Constructor

        public DaoReporting(DaoTransaction transaction)
            : base(transaction, null)
        {
        }

        #endregion

        public System.Collections.Generic.IList<ReportingPoco> GetForDevicesList(UserPoco userPoco)
        {
           return session.QueryOver<ReportingPoco>().Where(x => x.ForDevicesList && (x.User == userPoco || x.Share)).List();
        }

        public bool AlreadyExists(string name, UserPoco userPoco)
        {
            // Duplicates count only among reports this user can see, so the same name may exist
            // privately for another user.
            return session.QueryOver<ReportingPoco>().Where(x => x.ForDevicesList && (x.User == userPoco || x.Share) && x.Name == name).RowCount() > 0;
        }

        public void DeleteAllFromUser(int userID)
        {
            var reportingList = session.QueryOver<ReportingPoco>().Where(x => x.User.Id == userID).List();
            foreach (var item in reportingList.Where(x => x.Share == false))
            {
                // Avoid reference conflict in db
                DaoFactory.CreateDaoUser(transaction).RemoveFavoriteReportingView(item.Id);
                session.Delete(item);
            }

            // Shared reports outlive their owner: clearing User keeps them listed for everyone
            // through the Share condition.
            foreach (var item in reportingList.Where(x => x.Share))
            {
                item.User = null;
                session.Update(item);
            }
        }
    }
}
