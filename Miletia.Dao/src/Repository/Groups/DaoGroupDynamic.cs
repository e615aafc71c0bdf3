/*
 * Gives data access to GroupDynamic entities keyed by Int32, adding nothing beyond DaoBase; the
 * constructor only passes the transaction on.
 */
using System;
using NHibernate.Criterion;
using Miletia.Common.Logging;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Dao.Repository.WebService;
using Miletia.Manager.Common.Domain.WebService;
using Miletia.Dao.Utils;

namespace Miletia.Dao.Repository.Groups
{
    public class DaoGroupDynamic : DaoBase<GroupDynamic, Int32 >
    {
        public DaoGroupDynamic(DaoTransaction transaction)
            : base(transaction)
        { }
    }
}
